/*
 * Answers a policy data request: for each policy number in the request it reads holder, rider,
 * summary and three kinds of transaction rows from Oracle views and maps them into a nested
 * response graph that is serialized to JSON. GetData drives the flow and calls ReturnDt once per
 * view and policy; ReturnDt checks the policy number, binds it (and the date range for transaction
 * views) as parameters and returns a filled DataTable. The request and response JSON are then
 * written to a log through two stored procedure calls, the second keyed by the id the first
 * returns. Failures become plain-text responses, with a status code set only for
 * WebFaultException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.ServiceModel.Configuration;
using System.ServiceModel.Channels;
using System.Collections;

using System.Security.Cryptography;

using Newtonsoft.Json;
using Oracle.ManagedDataAccess.Client;
using System.Configuration;
using System.Runtime.Serialization;
using System.Globalization;

namespace FipService
{
    /// <summary>
    /// Request date range; GetData requires both values in the exact form yyyy-MM-ddTHH:mm:ss.fffZ,
    /// otherwise ParseExact throws a FormatException whose message becomes the response.
    /// </summary>
    public class FIDataRange
    {
        public string from { get; set; }
        public string to { get; set; }
    }

    public class Account
    {
        public string policyNumber { get; set; }
    }

    /// <summary>
    /// Incoming request body; only FIDataRange and Accounts are read, so ver, timestamp and txnid
    /// from the caller never reach the response.
    /// </summary>
    public class ReqStruct
    {
        public string ver { get; set; }
        public string timestamp { get; set; }
        public string txnid { get; set; }
        public FIDataRange FIDataRange { get; set; }
        public List<Account> Accounts { get; set; }
    }

    /// <summary>
    /// One entry per requested account, in the order of req.Accounts; linkRefNumber and
    /// maskedAccNumber are fixed literals, not derived from the policy.
    /// </summary>
    public class Account_Resp
    {
        public string linkRefNumber { get; set; }
        public string maskedAccNumber { get; set; }
        public AccountData accountData { get; set; }
    }

    public class AccountData
    {
        public Profile profile { get; set; }
        public Summary Summary { get; set; }
        public Transactions transactions { get; set; }
    }

    /// <summary>
    /// Property names, including exlcusions, are the JSON keys as Newtonsoft writes them by
    /// default, so renaming a property changes the output.
    /// </summary>
    public class ContractClause
    {
        public string title { get; set; }
        public string subLimit { get; set; }
        public string conditions { get; set; }
        public string exlcusions { get; set; }
        public string amount { get; set; }
        public string description { get; set; }
    }

    public class ContractClauses
    {
        public List<ContractClause> contractClause { get; set; }
    }

    public class Cover
    {
        public string amount { get; set; }
        public string description { get; set; }
    }

    public class Covers
    {
        public List<Cover> cover { get; set; }
    }

    /// <summary>
    /// GetData always emits exactly one FipDatum holding every requested account.
    /// </summary>
    public class FipDatum
    {
        public string fipId { get; set; }
        public List<Account_Resp> accounts { get; set; }
    }

    public class Holder
    {
        public string name { get; set; }
        public string dob { get; set; }
        public string mobile { get; set; }
        public string nominee { get; set; }
        /// <summary>
        /// Declared as object, but GetData always assigns it a string.
        /// </summary>
        public object landline { get; set; }
        public string address { get; set; }
        public string email { get; set; }
        public string pan { get; set; }
        /// <summary>
        /// Left false when the CKYC Status column is DBNull or holds text that is not a boolean
        /// word.
        /// </summary>
        public bool ckycCompliance { get; set; }
        public int rank { get; set; }
    }

    public class Holders
    {
        public string type { get; set; }
        public List<Holder> holder { get; set; }
    }

    public class MoneyBack
    {
        public string date { get; set; }
        public string amount { get; set; }
        public string description { get; set; }
    }

    public class MoneyBacks
    {
        public List<MoneyBack> moneyBack { get; set; }
    }

    public class Profile
    {
        public Holders holders { get; set; }
        public Riders Riders { get; set; }
    }

    /// <summary>
    /// Unlike Summary, the numeric fields here are typed, so GetData must parse them from the row
    /// values.
    /// </summary>
    public class Rider
    {
        public string riderType { get; set; }
        public int sumAssured { get; set; }
        public int tenureYears { get; set; }
        public int tenureMonths { get; set; }
        public decimal premiumAmount { get; set; }
        public string policyStartDate { get; set; }
        public string policyEndDate { get; set; }
    }

    public class Riders
    {
        public List<Rider> Rider { get; set; }
    }

    /// <summary>
    /// Top-level response; ver, timestamp, txnid and outputFormat are generated by GetData, not
    /// echoed from the request.
    /// </summary>
    public class RespStruct
    {
        public string ver { get; set; }
        public string timestamp { get; set; }
        public string txnid { get; set; }
        public string outputFormat { get; set; }
        public List<FipDatum> fipData { get; set; }
    }

    /// <summary>
    /// All values are kept as the strings the view row produces through ToString, so no parsing can
    /// fail here.
    /// </summary>
    public class Summary
    {
        public string policyName { get; set; }
        public string policyNumber { get; set; }
        public string eiaNumber { get; set; }
        public string sumAssured { get; set; }
        public string coverAmount { get; set; }
        public string tenureMonths { get; set; }
        public string tenureYears { get; set; }
        public string premiumAmount { get; set; }
        public string policyStartDate { get; set; }
        public string policyType { get; set; }
        public string coverType { get; set; }
        public string premiumFrequency { get; set; }
        public string premiumPaymentYears { get; set; }
        public string premiumPaymentMonths { get; set; }
        public string maturityDate { get; set; }
        public string maturityBenefit { get; set; }
        public MoneyBacks moneyBacks { get; set; }
        public ContractClauses contractClauses { get; set; }
        public Covers covers { get; set; }
    }

    public class Transaction
    {
        public string txnId { get; set; }
        public string txnDate { get; set; }
        public string narration { get; set; }
        public string type { get; set; }
        public string amount { get; set; }
    }

    /// <summary>
    /// startDate and endDate hold the request range converted with the server's current culture,
    /// not the DD/MM/YYYY form sent to the database.
    /// </summary>
    public class Transactions
    {
        public string startDate { get; set; }
        public string endDate { get; set; }
        public List<Transaction> transaction { get; set; }
    }


    public class Service1 : IService1
    {
        /// <summary>
        /// Builds the response by querying six views per account, five with one policy filter and
        /// three of those also with the date range, then serializes and logs it. Any exception,
        /// including those from ReturnDt, is caught below and returned as a text body, so callers
        /// never see a WCF fault.
        /// </summary>
        public System.ServiceModel.Channels.Message GetData(ReqStruct req)
        {
            try
            {
                // These SQL texts are shared by every account in the loop; only the bound
                // parameter values change.
                string holderQuery = "select * from VW_INSURANCE_PROFILE__HOLDER_MV where policy_number = :policyNumber";

                string riderQuery = "SELECT * FROM VW_INSURANCE_PROFILE_RIDER_MV WHERE policy_number = :policyNumber";

                string summaryQuery = "SELECT * FROM VW_Insurance_Summary_MV WHERE POLICYNUMBER = :policyNumber";

                // The placeholders appear in the order policyNumber, fromDate, toDate, which must
                // match the order ReturnDt adds parameters.
                string claimQuery = "SELECT * FROM VW_INSURANCE_Transactions_CLAIM_MV WHERE policy_number = :policyNumber AND TXNDATE BETWEEN TO_DATE(:fromDate, 'DD/MM/YYYY') AND TO_DATE(:toDate, 'DD/MM/YYYY')";

                string collectionQuery = "SELECT * FROM VW_INSURANCE_Transactions_COllection_MV WHERE policy_number = :policyNumber AND TXNDATE BETWEEN TO_DATE(:fromDate, 'DD/MM/YYYY') AND TO_DATE(:toDate, 'DD/MM/YYYY')";

                string paymentQuery = "SELECT * FROM VW_INSURANCE_Transactions_PAYMENT_MV WHERE policy_number = :policyNumber AND TXNDATE BETWEEN TO_DATE(:fromDate, 'DD/MM/YYYY') AND TO_DATE(:toDate, 'DD/MM/YYYY')";

                RespStruct resp = new RespStruct();
                // Throws a NullReferenceException if the conOracle_Live entry is absent; the
                // general catch returns that message as text.
                string connectionString = ConfigurationManager.ConnectionStrings["conOracle_Live"].ConnectionString;

                // The trailing Z marks the value as UTC and AdjustToUniversal keeps it in UTC, so
                // the dd/MM/yyyy string matches the requested calendar day and lines up with
                // TO_DATE(..., 'DD/MM/YYYY') in the queries.
                DateTime fromDateParsed = DateTime.Parse(req.FIDataRange.from, null, DateTimeStyles.AdjustToUniversal);
                string fromDate = fromDateParsed.ToString("dd/MM/yyyy");

                DateTime toDateParsed = DateTime.Parse(req.FIDataRange.to, null, DateTimeStyles.AdjustToUniversal);
                string toDate = toDateParsed.ToString("dd/MM/yyyy");

                // A second, stricter parse: the format must match exactly, with milliseconds and a
                // literal Z. The result is formatted with the current culture for the response's
                // startDate and endDate.
                string txnfromDate = DateTime.ParseExact(req.FIDataRange.from, "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture).ToString();
                string txntoDate = DateTime.ParseExact(req.FIDataRange.to, "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture).ToString();

                // Response metadata is generated per call; timestamp uses server local time with
                // no offset, and txnid is a fresh GUID in hyphenated D form.
                resp.ver = "1.1.2";
                resp.timestamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff");
                resp.txnid = Guid.NewGuid().ToString("D");
                resp.outputFormat = "json";

                List<FipDatum> fd = new List<FipDatum>();
                FipDatum _fd = new FipDatum();
                _fd.fipId = "ALIC0BEYXXX";
                List<Account_Resp> acc_res = new List<Account_Resp>();
                // A null Accounts list throws here, and a null policyNumber throws at Trim; both
                // land in the general catch.
                foreach (Account acc in req.Accounts)
                {
                    Account_Resp _acc_res = new Account_Resp();
                    _acc_res.linkRefNumber = "612c8488-f81e-42b3-9b62-7ae5ecc8b3f5";
                    _acc_res.maskedAccNumber = "XXXXXXXXXXXXXX7771";
                    AccountData AD = new AccountData();
                    Profile Profile = new Profile();
                    Holders holders = new Holders();
                    // Fixed as Single whatever number of holder rows the view returns.
                    holders.type = "Single";
                    List<Holder> _Holder = new List<Holder>();

                    DataTable dt1 = ReturnDt(holderQuery, connectionString, acc.policyNumber.Trim());

                    foreach (DataRow drow in dt1.Rows)
                    {
                        Holder Htemp = new Holder();

                        Htemp.name = drow["POLICY HOLDER NAME"].ToString();
                        Htemp.dob = drow["POLICY HOLDER DOB"].ToString();
                        Htemp.mobile = drow["TELEPHONE_1"].ToString();
                        Htemp.nominee = drow["Nominee name"].ToString();
                        Htemp.landline = drow["Landline Number"].ToString();
                        // The three address lines are joined with no separator, and DBNull columns
                        // contribute empty strings.
                        Htemp.address = drow["Address Line 1"].ToString() + drow["Address Line 2"].ToString() + drow["Address Line 3"].ToString();
                        Htemp.email = drow["EMAIL1"].ToString();
                        Htemp.pan = drow["PAN Number"].ToString();

                        // The column's runtime type decides how it is read, because the view may
                        // return text, a boolean or a number.
                        var datatype = drow["CKYC Status"].GetType();

                        // Text goes through Boolean.TryParse, so only true or false in any letter
                        // case count and other text gives false; other non-null values use
                        // Convert.ToBoolean, so a decimal 1 gives true and 0 gives false.
                        if (datatype == typeof(Boolean) || datatype == typeof(string))
                            Htemp.ckycCompliance = Boolean.TryParse(drow["CKYC Status"].ToString(), out bool ckyc) && ckyc;
                        else if (datatype != typeof(DBNull))
                            Htemp.ckycCompliance = Convert.ToBoolean(drow["CKYC Status"]);

                        _Holder.Add(Htemp);
                    }
                    holders.holder = _Holder;
                    Profile.holders = holders;


                    List<Rider> _Rider = new List<Rider>();
                    Riders _Riders = new Riders();

                    DataTable dt2 = ReturnDt(riderQuery, connectionString, acc.policyNumber.Trim());

                    foreach (DataRow drow in dt2.Rows)
                    {
                        Rider _rider = new Rider();
                        _rider.riderType = drow["RIDERTYPE"].ToString();
                        // Int32.Parse on the ToString output throws a FormatException for DBNull
                        // (empty string) or a fractional value such as 12.5, which aborts the
                        // whole request with that message.
                        _rider.sumAssured = Int32.Parse(drow["SUMASSURED"].ToString());
                        _rider.tenureYears = Int32.Parse(drow["TENUREYEARS"].ToString());
                        _rider.tenureMonths = Int32.Parse(drow["TENUREMONTHS"].ToString());
                        // premiumAmount is set only when the column arrives as decimal; any other
                        // type, including DBNull, leaves it at 0.
                        var type = drow["PREMIUMAMOUNT"].GetType();
                
                        if(type == typeof(decimal))
                            _rider.premiumAmount = decimal.Parse(drow["PREMIUMAMOUNT"].ToString());
                    
                        _rider.policyStartDate = drow["POLICYSTARTDATE"].ToString();
                        _rider.policyEndDate = drow["POLICYENDDATE"].ToString();
                        _Rider.Add(_rider);

                    }
                    _Riders.Rider = _Rider;
                    Profile.Riders = _Riders;

                    Summary summary = new Summary();

                    DataTable dt3 = ReturnDt(summaryQuery, connectionString, acc.policyNumber.Trim());

                    // Every row overwrites the same Summary, so with several rows the last one's
                    // values remain, and with none the fields stay null.
                    foreach (DataRow drow in dt3.Rows)
                    {
                        summary.policyName = drow["POLICYNAME"].ToString();
                        summary.policyNumber = drow["POLICYNUMBER"].ToString();
                        summary.eiaNumber = drow["EIANUMBER"].ToString();
                        summary.sumAssured = drow["SUMASSURED"].ToString();
                        summary.coverAmount = drow["COVERAMOUNT"].ToString(); 
                        summary.tenureMonths = drow["TENUREMONTHS"].ToString();
                        summary.tenureYears = drow["TENUREYEARS"].ToString(); 
                        summary.premiumAmount = drow["PREMIUMAMOUNT"].ToString(); 
                        summary.policyStartDate = drow["POLICYSTARTDATE"].ToString();
                        summary.policyType = drow["POLICYTYPE"].ToString(); 
                        summary.coverType = drow["COVERTYPE"].ToString(); 
                        summary.premiumFrequency = drow["PREMIUMFREQUENCY"].ToString();
                        summary.premiumPaymentYears = drow["PREMIUMPAYMENTYEARS"].ToString();
                        summary.premiumPaymentMonths = drow["PREMIUMPAYMENTMONTHS"].ToString();
                        summary.maturityDate = drow["MATURITYDATE"].ToString();
                        summary.maturityBenefit = drow["MATURITYBENEFIT"].ToString();

                    }

                    AD.Summary = summary;
                    AD.profile = Profile;

                    // Transactions are listed in source order: all collections, then claims, then
                    // payments, with no sorting by date.
                    Transactions Trans = new Transactions();
                    Trans.startDate = txnfromDate;
                    Trans.endDate = txntoDate;
                    List<Transaction> transactions = new List<Transaction>();

                    // These three calls pass the date strings, so ReturnDt binds fromDate and
                    // toDate as well as the policy number.
                    DataTable collection = ReturnDt(collectionQuery, connectionString, acc.policyNumber.Trim(), fromDate, toDate);
                    DataTable Claim = ReturnDt(claimQuery, connectionString, acc.policyNumber.Trim(), fromDate, toDate);
                    DataTable Payment = ReturnDt(paymentQuery, connectionString, acc.policyNumber.Trim(), fromDate, toDate);

                    foreach (DataRow drow in collection.Rows)
                    {
                        Transaction transaction = new Transaction();
                        transaction.txnId = drow["TXNID"].ToString();
                        transaction.txnDate = drow["TXNDATE"].ToString();  
                        transaction.narration = "Collection";
                        transaction.type = drow["TYPE"].ToString();
                        transaction.amount = drow["AMOUNT"].ToString(); 
                        transactions.Add(transaction);
                    }

                    foreach (DataRow drow in Claim.Rows)
                    {
                        Transaction transaction = new Transaction();
                        transaction.txnId = drow["TXNID"].ToString();
                        transaction.txnDate = drow["TXNDATE"].ToString(); 
                        transaction.narration = "Claim";
                        transaction.type = drow["TYPE"].ToString();
                        // Claim rows take their amount from the Total Approved Amount column
                        // instead of AMOUNT.
                        transaction.amount = drow["Total Approved Amount"].ToString(); 
                        transactions.Add(transaction);
                    }

                    foreach (DataRow drow in Payment.Rows)
                    {
                        Transaction transaction = new Transaction();
                        transaction.txnId = drow["TXNID"].ToString();
                        transaction.txnDate = drow["TXNDATE"].ToString(); 
                        transaction.narration = "Payment";
                        transaction.type = drow["TYPE"].ToString(); 
                        transaction.amount = drow["AMOUNT"].ToString(); 
                        transactions.Add(transaction);
                    }

                    Trans.transaction = transactions;
                    AD.transactions = Trans;

                    _acc_res.accountData = AD;

                    // moneyBacks, contractClauses and covers each get one entry of empty strings,
                    // so their JSON arrays always hold one element. Setting them on summary after
                    // AD.Summary still reaches the output, since AD refers to the same object.
                    MoneyBack moneyBack = new MoneyBack();
                    moneyBack.amount = "";
                    moneyBack.date = "";
                    moneyBack.description = "";

                    List<MoneyBack> _moneyBack = new List<MoneyBack>();
                    _moneyBack.Add(moneyBack);

                    MoneyBacks mbs = new MoneyBacks();
                    mbs.moneyBack = _moneyBack;
                    summary.moneyBacks = mbs;


                    ContractClause contractClause = new ContractClause();
                    contractClause.title = "";
                    contractClause.subLimit = "";
                    contractClause.conditions = "";
                    contractClause.exlcusions = "";
                    contractClause.amount = "";
                    contractClause.description = "";

                    List<ContractClause> contractClauseList = new List<ContractClause>();
                    contractClauseList.Add(contractClause);

                    ContractClauses contractClauses = new ContractClauses();
                    contractClauses.contractClause = contractClauseList;
                    summary.contractClauses = contractClauses;

                    Cover cover = new Cover();
                    cover.amount = "";
                    cover.description = "";

                    List<Cover> coverList = new List<Cover>();
                    coverList.Add(cover);

                    Covers covers = new Covers();
                    covers.cover = coverList;
                    summary.covers = covers;

                    acc_res.Add(_acc_res);
                }

                // _fd and fd are built once, outside the loop, so all accounts share one fipId.
                _fd.accounts = acc_res;
                fd.Add(_fd);

                resp.fipData = fd;




                ////Response Log

                Hashtable htbl=new Hashtable();
                // Logging gets its own try so that a failure in it still returns the built
                // response, through the catch below.
                OTP_Trigger.DAL DAL = new OTP_Trigger.DAL();
                try
                {
                    string respmessage = JsonConvert.SerializeObject(resp);
                    // The request is serialized after processing, so the log records the
                    // deserialized request object rather than the raw body.
                    string reqMessage = JsonConvert.SerializeObject(req);     
                    htbl.Clear();
                    htbl.Add("@RequestUri", HttpContext.Current.Request.Url.ToString());
                    htbl.Add("@RequestMessage", reqMessage);
                    // The id returned by the insert procedure links the later update, so these two
                    // calls must stay in this order.
                    int id = DAL.execute_sprc_with_return("sp_TPA_InsertServiceLog", htbl);

                    htbl.Clear();
                    htbl.Add("@Id", id);
                    htbl.Add("@ResMessage", respmessage);
                    DAL.execute_sprc("SP_UpdateLogs", htbl);

                    // The JSON is returned as a raw text message so WCF does not serialize it
                    // again.
                    return WebOperationContext.Current.CreateTextResponse(respmessage, "application/json; charset=utf-8", Encoding.UTF8);
                }
                catch (Exception)
                {
                    // Reached when logging fails, for example when HttpContext.Current is null; it
                    // re-serializes the same response without logging.
                    return WebOperationContext.Current.CreateTextResponse(JsonConvert.SerializeObject(resp), "application/json; charset=utf-8", Encoding.UTF8);
                }
            }
            catch (FormatException ex)
            {
                // Catches parse failures of the date range and rider numbers; the exception
                // message is the whole body.
                return WebOperationContext.Current.CreateTextResponse(ex.Message, "text/plain; charset=utf-8", Encoding.UTF8);
            }
            catch (SerializationException)
            {
                return WebOperationContext.Current.CreateTextResponse("Invalid JSON format in the request.", "text/plain; charset=utf-8", Encoding.UTF8);
            }
            catch (WebFaultException<string> ex)
            {
                // Copies the exception's status onto the response; ReturnDt's rejected policy
                // number arrives here as 404 with the text Invalid Input.
                WebOperationContext.Current.OutgoingResponse.StatusCode = ex.StatusCode;
                return WebOperationContext.Current.CreateTextResponse(ex.Detail, "text/plain; charset=utf-8", Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Also receives ReturnDt's generic database error, so the body is then Unexpected
                // error Occured. with no detail.
                return WebOperationContext.Current.CreateTextResponse(ex.Message, "text/plain; charset=utf-8", Encoding.UTF8);
            }
        }

        //// Method of execution of all type of select queries.

        public static DataTable ReturnDt(string sqlQuery, string connString, string policyNum, string fromDate = null, string toDate = null)
        {
            // Returns a new, possibly empty DataTable on success; an empty table means no matching
            // rows, not an error.
            DataTable dt = new DataTable();
            using (OracleConnection con = new OracleConnection(connString))
            {
                using (OracleCommand cmd = new OracleCommand(sqlQuery, con))
                {
                    // The policy number must be 1 to 30 characters of letters, digits, underscore,
                    // double quote or hyphen; anything else, including an empty string after
                    // trimming, is rejected before any connection is opened.
                    if (System.Text.RegularExpressions.Regex.IsMatch(policyNum, "^[a-zA-Z0-9_\"-]{1,30}$"))
                    {
                        cmd.CommandType = CommandType.Text;
                        // ODP.NET binds by position unless BindByName is set, so the order
                        // parameters are added here must match the order of placeholders in the
                        // SQL, not their names.
                        cmd.Parameters.Add(new OracleParameter(":policyNumber", policyNum));

                        // Only the date-bound queries pass fromDate; when it is given, toDate is
                        // bound too without its own check.
                        if (!string.IsNullOrEmpty(fromDate))
                        {
                            cmd.Parameters.Add(new OracleParameter(":fromDate", fromDate));
                            cmd.Parameters.Add(new OracleParameter(":toDate", toDate));
                        }

                        using (OracleDataAdapter sda = new OracleDataAdapter(cmd))
                        {
                            try
                            {
                                // Each call opens and closes its own connection, so one account
                                // costs six separate round trips.
                                con.Open();
                                sda.Fill(dt);
                            }
                            catch (Exception)
                            {
                                // The original database exception is dropped and replaced by a
                                // fixed message.
                                throw new Exception("Unexpected error Occured.");
                            }
                            finally
                            {
                                // Closing here and disposing through using both run, so the
                                // connection is released even when Fill throws.
                                con.Close();
                            }
                        }
                    }
                    else
                        throw new WebFaultException<string>("Invalid Input.", System.Net.HttpStatusCode.NotFound);
                }
            }
            return dt;
        }
    }
}
