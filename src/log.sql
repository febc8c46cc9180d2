-- The service log that OTP_Trigger.DAL writes through the two procedures GetData calls.
CREATE TABLE IF NOT EXISTS service_log
(
    id serial PRIMARY KEY,
    request_uri text,
    request_message text,
    res_message text,
    created_at timestamp NOT NULL DEFAULT now()
);

CREATE OR REPLACE FUNCTION sp_TPA_InsertServiceLog("RequestUri" text, "RequestMessage" text) RETURNS integer AS $$
    INSERT INTO service_log (request_uri, request_message) VALUES ("RequestUri", "RequestMessage") RETURNING id;
$$ LANGUAGE sql;

CREATE OR REPLACE FUNCTION SP_UpdateLogs("Id" integer, "ResMessage" text) RETURNS void AS $$
    UPDATE service_log SET res_message = "ResMessage" WHERE id = "Id";
$$ LANGUAGE sql;
