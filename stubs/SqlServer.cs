// Stand-in for SQL Server: an ADO.NET provider (registered in App.config) that hands the program's
// T-SQL on to PostgreSQL through Npgsql. Before a command runs it rewrites only what PostgreSQL does
// not take: [name] quoting, SET DATEFORMAT, "if not exists (...) INSERT ... VALUES (...)" and the
// bit/datetime/varbinary(max) column types of CREATE TABLE. Main runs a .sql file, like sqlcmd -i.
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Npgsql;

namespace SqlServerStandIn
{
    public sealed class SqlServerFactory : DbProviderFactory
    {
        public static readonly SqlServerFactory Instance = new SqlServerFactory();

        public override DbConnection CreateConnection() { return new SqlServerConnection(); }
        public override DbCommand CreateCommand() { return new SqlServerCommand(); }
        public override DbParameter CreateParameter() { return new NpgsqlParameter(); }
        public override DbDataAdapter CreateDataAdapter() { return new SqlServerDataAdapter(); }

        /// <summary>Usage: Stubs.exe "connection string" file.sql</summary>
        public static int Main(string[] args)
        {
            using (DbConnection connection = new SqlServerConnection { ConnectionString = args[0] })
            using (DbCommand command = connection.CreateCommand())
            {
                connection.Open();
                // The whole file goes to the server as one command, whereas sqlcmd -i splits a
                // script into batches at GO lines.
                command.CommandText = File.ReadAllText(args[1]);
                command.ExecuteNonQuery();
            }
            return 0;
        }

        public static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"\[(\w+)\]", "$1");
            sql = Regex.Replace(sql, @"SET\s+DATEFORMAT\s+ymd", "SET DateStyle TO ISO, YMD;", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"if\s+not\s+exists\s*\((?<select>.*?)\)\s*INSERT\s+INTO\s+(?<table>\w+)\s*\((?<columns>[^)]*)\)\s*VALUES\s*\((?<values>.*?)\)\s*;",
                "INSERT INTO ${table} (${columns}) SELECT ${values} WHERE NOT EXISTS (${select});", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return Regex.Replace(sql, @"CREATE\s+TABLE[^;]*", ddl =>
            {
                string text = Regex.Replace(ddl.Value, @"\bbit\b", "boolean", RegexOptions.IgnoreCase);
                text = Regex.Replace(text, @"\bdatetime\b", "timestamp", RegexOptions.IgnoreCase);
                return Regex.Replace(text, @"\bvarbinary\s*\(\s*max\s*\)", "bytea", RegexOptions.IgnoreCase);
            }, RegexOptions.IgnoreCase);
        }
    }

    public sealed class SqlServerConnection : DbConnection
    {
        internal readonly NpgsqlConnection Inner = new NpgsqlConnection();

        public override string ConnectionString { get { return Inner.ConnectionString; } set { Inner.ConnectionString = value; } }
        public override string Database { get { return Inner.Database; } }
        public override string DataSource { get { return Inner.DataSource; } }
        public override string ServerVersion { get { return Inner.ServerVersion; } }
        public override ConnectionState State { get { return Inner.State; } }
        public override void ChangeDatabase(string databaseName) { Inner.ChangeDatabase(databaseName); }
        public override void Open() { Inner.Open(); }
        public override void Close() { Inner.Close(); }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { return Inner.BeginTransaction(isolationLevel); }
        protected override DbCommand CreateDbCommand() { return new SqlServerCommand { Connection = this }; }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlServerCommand : DbCommand
    {
        private readonly NpgsqlCommand _inner = new NpgsqlCommand();
        private SqlServerConnection _connection;

        public override string CommandText { get; set; }
        public override int CommandTimeout { get { return _inner.CommandTimeout; } set { _inner.CommandTimeout = value; } }
        public override CommandType CommandType { get { return _inner.CommandType; } set { _inner.CommandType = value; } }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get { return _inner.UpdatedRowSource; } set { _inner.UpdatedRowSource = value; } }
        protected override DbParameterCollection DbParameterCollection { get { return _inner.Parameters; } }
        protected override DbTransaction DbTransaction { get { return _inner.Transaction; } set { _inner.Transaction = (NpgsqlTransaction)value; } }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
            set
            {
                _connection = (SqlServerConnection)value;
                _inner.Connection = _connection == null ? null : _connection.Inner;
            }
        }

        public override void Cancel() { _inner.Cancel(); }
        /// <summary>
        /// Prepare does nothing in this stub, whereas SqlClient's SqlCommand.Prepare creates a
        /// prepared version of the command on the server.
        /// </summary>
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return _inner.CreateParameter(); }

        private NpgsqlCommand Translated()
        {
            _inner.CommandText = SqlServerFactory.Translate(CommandText);
            return _inner;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return Translated().ExecuteReader(behavior); }
        public override int ExecuteNonQuery() { return Translated().ExecuteNonQuery(); }
        public override object ExecuteScalar() { return Translated().ExecuteScalar(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlServerDataAdapter : DbDataAdapter
    {
    }
}
