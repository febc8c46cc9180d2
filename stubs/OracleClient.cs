// Stand-in for Oracle.ManagedDataAccess.Client (not served for net48, and no Oracle server can be had):
// the members ReturnDt calls, handing the work on to Npgsql and PostgreSQL. views.sql beside it creates
// the Oracle views as tables.
using System;
using System.Data;
using Npgsql;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleConnection : IDisposable
    {
        internal readonly NpgsqlConnection Connection;

        public OracleConnection(string connectionString)
        {
            Connection = new NpgsqlConnection(connectionString);
        }

        public void Open()
        {
            Connection.Open();
        }

        public void Close()
        {
            Connection.Close();
        }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }

    public class OracleCommand : IDisposable
    {
        internal readonly NpgsqlCommand Command;

        public OracleCommand(string commandText, OracleConnection connection)
        {
            Command = new NpgsqlCommand(commandText, connection.Connection);
        }

        public CommandType CommandType
        {
            get { return Command.CommandType; }
            set { Command.CommandType = value; }
        }

        public NpgsqlParameterCollection Parameters
        {
            get { return Command.Parameters; }
        }

        public void Dispose()
        {
            Command.Dispose();
        }
    }

    //// Npgsql binds ":name" in the SQL to the parameter named ":name" or "name".
    public class OracleParameter : NpgsqlParameter
    {
        public OracleParameter(string parameterName, object value) : base(parameterName, value)
        {
        }
    }

    public class OracleDataAdapter : IDisposable
    {
        private readonly NpgsqlDataAdapter adapter;

        public OracleDataAdapter(OracleCommand command)
        {
            adapter = new NpgsqlDataAdapter(command.Command);
        }

        public int Fill(DataTable dataTable)
        {
            return adapter.Fill(dataTable);
        }

        public void Dispose()
        {
            adapter.Dispose();
        }
    }
}
