-- Stand-ins for the Oracle views that GetData reads, as PostgreSQL tables with the columns it reads.
CREATE TABLE IF NOT EXISTS VW_INSURANCE_PROFILE__HOLDER_MV
(
    policy_number text, "POLICY HOLDER NAME" text, "POLICY HOLDER DOB" text, TELEPHONE_1 text,
    "Nominee name" text, "Landline Number" text, "Address Line 1" text, "Address Line 2" text,
    "Address Line 3" text, EMAIL1 text, "PAN Number" text, "CKYC Status" numeric
);

CREATE TABLE IF NOT EXISTS VW_INSURANCE_PROFILE_RIDER_MV
(
    policy_number text, RIDERTYPE text, SUMASSURED integer, TENUREYEARS integer, TENUREMONTHS integer,
    PREMIUMAMOUNT numeric, POLICYSTARTDATE text, POLICYENDDATE text
);

CREATE TABLE IF NOT EXISTS VW_Insurance_Summary_MV
(
    POLICYNUMBER text, POLICYNAME text, EIANUMBER text, SUMASSURED text, COVERAMOUNT text, TENUREMONTHS text,
    TENUREYEARS text, PREMIUMAMOUNT text, POLICYSTARTDATE text, POLICYTYPE text, COVERTYPE text,
    PREMIUMFREQUENCY text, PREMIUMPAYMENTYEARS text, PREMIUMPAYMENTMONTHS text, MATURITYDATE text, MATURITYBENEFIT text
);

CREATE TABLE IF NOT EXISTS VW_INSURANCE_Transactions_CLAIM_MV
(
    policy_number text, TXNID text, TXNDATE date, TYPE text, "Total Approved Amount" text
);

CREATE TABLE IF NOT EXISTS VW_INSURANCE_Transactions_COllection_MV
(
    policy_number text, TXNID text, TXNDATE date, TYPE text, AMOUNT text
);

CREATE TABLE IF NOT EXISTS VW_INSURANCE_Transactions_PAYMENT_MV
(
    policy_number text, TXNID text, TXNDATE date, TYPE text, AMOUNT text
);
