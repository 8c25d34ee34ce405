/*
 * Each call opens a new connection from the AccessTrack connection string through the provider
 * factory its ProviderName names, binds name/value pairs as parameters and closes the connection
 * on return. Query, Execute and Scalar all go through CreateCommand, which returns a command whose
 * connection is already open.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;

namespace AccessLogic.AccessCore
{
    /// <summary>
    /// Runs SQL against the AccessTrack connection string through the provider it names. Values are
    /// given as name/value pairs: Query("... WHERE number = @number", "@number", 7).
    /// </summary>
    public static class DataBase
    {
        private static ConnectionStringSettings Settings
        {
            get { return ConfigurationManager.ConnectionStrings["AccessTrack"]; }
        }

        /// <summary>
        /// Builds the command on a new connection and opens it before returning; the caller owns
        /// that connection and disposes it through command.Connection.
        /// </summary>
        private static DbCommand CreateCommand(string sql, object[] parameters)
        {
            DbConnection connection = DbProviderFactories.GetFactory(Settings.ProviderName).CreateConnection();
            connection.ConnectionString = Settings.ConnectionString;
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;

            // Parameters are read in pairs, name then value: ("@a", 1, "@b", 2) gives two
            // parameters, and an odd trailing element has no value and is skipped.
            for (int i = 0; i + 1 < parameters.Length; i += 2)
            {
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = parameters[i].ToString();
                // A null value is sent as DBNull.Value, which the database reads as NULL.
                parameter.Value = parameters[i + 1] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }

            connection.Open();
            return command;
        }

        public static DataTable Query(string sql, params object[] parameters)
        {
            DataTable table = new DataTable();
            // The adapter fills the table while the connection is open; leaving the using closes
            // it, so the returned table holds copied rows only.
            using (DbCommand command = CreateCommand(sql, parameters))
            using (DbConnection connection = command.Connection)
            {
                DbDataAdapter adapter = DbProviderFactories.GetFactory(Settings.ProviderName).CreateDataAdapter();
                adapter.SelectCommand = command;
                adapter.Fill(table);
            }
            return table;
        }

        public static int Execute(string sql, params object[] parameters)
        {
            using (DbCommand command = CreateCommand(sql, parameters))
            using (DbConnection connection = command.Connection)
            {
                return command.ExecuteNonQuery();
            }
        }

        public static object Scalar(string sql, params object[] parameters)
        {
            using (DbCommand command = CreateCommand(sql, parameters))
            using (DbConnection connection = command.Connection)
            {
                return command.ExecuteScalar();
            }
        }
    }
}
