/*
 * Drives the running service over HTTP and reads PostgreSQL directly, both to seed rows and to
 * check what the service logged. xUnit runs the tests of one class one after another, which the
 * log-failure test relies on because it renames a table that the other tests need.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Npgsql;
using Xunit;

namespace FipService.Tests
{
    //// Talks HTTP to the service that start.sh runs, and seeds PostgreSQL under its own policy numbers.
    public class GetDataTests
    {
        /// <summary>
        /// The same address is expected verbatim as request_uri in the service log check.
        /// </summary>
        private const string Url = "http://127.0.0.1:8090/Service1.svc/GetData";
        private const string Database = "Host=127.0.0.1;Database=fip;Username=fip;Password=fip";

        /// <summary>
        /// Values are pasted in without JSON escaping, so a policy number must not contain quotes.
        /// For example, Request(f, "A", "B") yields Accounts
        /// [{"policyNumber":"A"},{"policyNumber":"B"}].
        /// </summary>
        private static string Request(string from, params string[] policyNumbers)
        {
            return "{\"ver\":\"1.0\",\"timestamp\":\"2021-01-01T00:00:00.000Z\",\"txnid\":\"t1\",\"FIDataRange\":{\"from\":\"" + from
                + "\",\"to\":\"2021-12-31T00:00:00.000Z\"},\"Accounts\":["
                + string.Join(",", policyNumbers.Select(p => "{\"policyNumber\":\"" + p + "\"}")) + "]}";
        }

        /// <summary>
        /// PostAsync buffers the whole body by default, so the response can still be read after the
        /// client is disposed.
        /// </summary>
        private static HttpResponseMessage Post(string body)
        {
            using (HttpClient client = new HttpClient())
            {
                return client.PostAsync(Url, new StringContent(body, Encoding.UTF8, "application/json")).Result;
            }
        }

        private static object Scalar(string sql, string policyNumber)
        {
            using (NpgsqlConnection con = new NpgsqlConnection(Database))
            {
                con.Open();
                using (NpgsqlCommand cmd = new NpgsqlCommand(sql, con))
                {
                    cmd.Parameters.AddWithValue("p", policyNumber);
                    return cmd.ExecuteScalar();
                }
            }
        }

        [Fact]
        public void GetData_AnswersFromTheViewsAndLogsTheCall()
        {
            // Ticks make the policy number unique for each run, so rows left by earlier runs never
            // match, including in the LIKE lookup of the log.
            string policy = "JOB" + DateTime.UtcNow.Ticks;
            // Policy plus "B" gets a second holder with compliance 0. T0, dated before the
            // requested from, is expected to be left out of the answer. P1, dated on the to day,
            // is expected to be kept. The two address parts join to "1 Main St, Pune".
            Scalar("INSERT INTO VW_INSURANCE_PROFILE__HOLDER_MV VALUES (@p, 'Asha Rao', '1980-02-03', '98765', 'Ravi', '022', '1 Main St', ', Pune', '', 'a@b.in', 'ABCDE1234F', 1), (@p || 'B', 'Ravi Rao', '', '', '', '', '', '', '', '', '', 0);"
                + "INSERT INTO VW_INSURANCE_PROFILE_RIDER_MV VALUES (@p, 'Accident', 100000, 10, 6, 1234.50, '2020-01-01', '2030-01-01');"
                + "INSERT INTO VW_Insurance_Summary_MV (POLICYNUMBER, POLICYNAME, SUMASSURED) VALUES (@p, 'Life Plus', '500000');"
                + "INSERT INTO VW_INSURANCE_Transactions_COllection_MV VALUES (@p, 'T1', '2021-02-01', 'Credit', '5000'), (@p, 'T0', '2020-12-31', 'Credit', '9');"
                + "INSERT INTO VW_INSURANCE_Transactions_CLAIM_MV VALUES (@p, 'C1', '2021-03-04', 'Debit', '25000');"
                + "INSERT INTO VW_INSURANCE_Transactions_PAYMENT_MV VALUES (@p, 'P1', '2021-12-31', 'Debit', '700')", policy);
            string request = Request("2021-01-01T00:00:00.000Z", policy, policy + "B");

            HttpResponseMessage response = Post(request);
            string body = response.Content.ReadAsStringAsync().Result;

            Assert.Equal(200, (int)response.StatusCode);
            Assert.Equal("application/json; charset=utf-8", response.Content.Headers.ContentType.ToString());
            JsonElement accounts = JsonDocument.Parse(body).RootElement.GetProperty("fipData")[0].GetProperty("accounts");
            JsonElement data = accounts[0].GetProperty("accountData");
            // Single also checks that the policy yields exactly one holder.
            JsonElement holder = data.GetProperty("profile").GetProperty("holders").GetProperty("holder").EnumerateArray().Single();
            Assert.Equal("Asha Rao", holder.GetProperty("name").GetString());
            Assert.Equal("1 Main St, Pune", holder.GetProperty("address").GetString());
            Assert.True(holder.GetProperty("ckycCompliance").GetBoolean());
            JsonElement rider = data.GetProperty("profile").GetProperty("Riders").GetProperty("Rider").EnumerateArray().Single();
            Assert.Equal(100000, rider.GetProperty("sumAssured").GetInt32());
            Assert.Equal(1234.5m, rider.GetProperty("premiumAmount").GetDecimal());
            Assert.Equal("Life Plus", data.GetProperty("Summary").GetProperty("policyName").GetString());
            Assert.Equal(policy, data.GetProperty("Summary").GetProperty("policyNumber").GetString());
            string[] transactions = data.GetProperty("transactions").GetProperty("transaction").EnumerateArray()
                .Select(t => t.GetProperty("txnId").GetString() + " " + t.GetProperty("narration").GetString() + " " + t.GetProperty("amount").GetString())
                .ToArray();
            // The expected order is collection, then claim, then payment, with T0 absent.
            Assert.Equal(new[] { "T1 Collection 5000", "C1 Claim 25000", "P1 Payment 700" }, transactions);

            // The second Accounts entry is answered separately, with its own holder row.
            JsonElement other = accounts[1].GetProperty("accountData").GetProperty("profile").GetProperty("holders").GetProperty("holder")[0];
            Assert.Equal("Ravi Rao", other.GetProperty("name").GetString());
            Assert.False(other.GetProperty("ckycCompliance").GetBoolean());

            // The log row is found through the policy number, which appears only inside the
            // request body. Its three columns must equal the exact URI, request and response text.
            Assert.Equal(Url + " " + request + " " + body, Scalar("SELECT request_uri || ' ' || request_message || ' ' || res_message FROM service_log WHERE request_message LIKE '%' || @p || '%'", policy));
        }

        [Fact]
        public void GetData_AnswersEvenWhenTheLogFails()
        {
            // Renaming the table makes the service's log write fail. The empty policy argument is
            // not used by this SQL.
            Scalar("ALTER TABLE service_log RENAME TO service_log_down", "");
            try
            {
                HttpResponseMessage response = Post(Request("2021-01-01T00:00:00.000Z", "POL123"));

                // Only the presence of a normal JSON answer is checked, not its data.
                Assert.Equal("json", JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement.GetProperty("outputFormat").GetString());
            }
            finally
            {
                // The finally block undoes the rename even when the assertion fails, so later
                // tests can log again.
                Scalar("ALTER TABLE service_log_down RENAME TO service_log", "");
            }
        }

        /// <summary>
        /// A malformed policy number is expected to give a 404 error text. An unparseable from date
        /// is expected to give the parser's message as text, but with status 200.
        /// </summary>
        [Theory]
        [InlineData("BAD POL!", "2021-01-01T00:00:00.000Z", 404, "Invalid Input.")]
        [InlineData("POL123", "12345", 200, "String was not recognized as a valid DateTime.")]
        public void GetData_AnswersTheErrorAsText(string policyNumber, string from, int status, string expected)
        {
            HttpResponseMessage response = Post(Request(from, policyNumber));

            Assert.Equal(status, (int)response.StatusCode);
            Assert.Equal(expected, response.Content.ReadAsStringAsync().Result);
        }
    }
}
