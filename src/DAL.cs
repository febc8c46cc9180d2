/*
 * Both public methods share one private runner that opens a new Npgsql connection for each call,
 * binds every Hashtable entry as a named parameter and returns the procedure's scalar result. One
 * converts that result to int and the other discards it.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Data;
using Npgsql;

namespace OTP_Trigger
{
    //// Runs the logging stored procedures (log.sql) on the conLog database.
    public class DAL
    {
        /// <summary>
        /// This is read when the instance is built, so a missing "conLog" entry fails at
        /// construction with a null reference rather than at the first call.
        /// </summary>
        private readonly string connectionString = ConfigurationManager.ConnectionStrings["conLog"].ConnectionString;

        public int execute_sprc_with_return(string procedureName, Hashtable parameters)
        {
            // Convert.ToInt32 turns a null result, such as from a procedure that returns no row,
            // into 0.
            return Convert.ToInt32(Execute(procedureName, parameters));
        }

        public void execute_sprc(string procedureName, Hashtable parameters)
        {
            Execute(procedureName, parameters);
        }

        private object Execute(string procedureName, Hashtable parameters)
        {
            using (NpgsqlConnection con = new NpgsqlConnection(connectionString))
            {
                using (NpgsqlCommand cmd = new NpgsqlCommand(procedureName, con))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    foreach (DictionaryEntry entry in parameters)
                        cmd.Parameters.AddWithValue((string)entry.Key, entry.Value);

                    // The connection is opened only after every parameter is bound, and both using
                    // blocks close it even when the procedure throws.
                    con.Open();
                    return cmd.ExecuteScalar();
                }
            }
        }
    }
}
