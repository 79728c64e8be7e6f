// Replacement for SQL Server Compact 4.0 (System.Data.SqlServerCe), which is Windows-only and not
// served: only what LINQ to SQL calls for an .sdf connection. The data is kept by SQLite (Mono's
// Mono.Data.Sqlite over the system's libsqlite3) in the file the connection string's Data Source
// names. SqlCeCommand maps the few spots where SQL Server Compact's dialect differs from SQLite's
// in the statements LINQ to SQL sends; parameters stay parameters.
using System.Collections;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeProviderFactory : DbProviderFactory
    {
        public static readonly SqlCeProviderFactory Instance = new SqlCeProviderFactory();

        public override DbConnection CreateConnection() => new SqlCeConnection();
    }

    /// <summary>Creates the database file; LINQ to SQL calls it before it creates the tables.</summary>
    public sealed class SqlCeEngine : IDisposable
    {
        private readonly string _connectionString;

        public SqlCeEngine(string connectionString) => _connectionString = connectionString;

        /// <summary>
        /// SQL Server Compact's CreateDatabase throws when the file already exists; here SQLite's
        /// CreateFile is used, which creates the file anew, so an existing database file is emptied
        /// instead.
        /// </summary>
        public void CreateDatabase() => SqliteConnection.CreateFile(SqlCeConnection.DataSourceOf(_connectionString));

        public void Dispose()
        {
        }
    }

    public sealed class SqlCeConnection : DbConnection
    {
        private string _connectionString;

        internal SqliteConnection Sqlite { get; } = new SqliteConnection();

        internal static string DataSourceOf(string connectionString) =>
            (string)new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"];

        public override string ConnectionString
        {
            get => _connectionString;
            set
            {
                _connectionString = value;
                // Only Data Source is carried over to SQLite; keys SQL Server Compact honours,
                // such as Password or Max Database Size, are dropped here rather than applied.
                Sqlite.ConnectionString = new SqliteConnectionStringBuilder { DataSource = DataSourceOf(value) }.ToString();
            }
        }

        public override string Database => string.Empty;
        public override string DataSource => Sqlite.DataSource;
        public override string ServerVersion => Sqlite.ServerVersion;
        public override ConnectionState State => Sqlite.State;

        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();
        public override void Open() => Sqlite.Open();
        public override void Close() => Sqlite.Close();

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) =>
            new SqlCeTransaction(this, Sqlite.BeginTransaction(isolationLevel));

        protected override DbCommand CreateDbCommand() => new SqlCeCommand { Connection = this };

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Sqlite.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeTransaction : DbTransaction
    {
        private readonly SqlCeConnection _connection;

        internal SqlCeTransaction(SqlCeConnection connection, SqliteTransaction sqlite)
        {
            _connection = connection;
            Sqlite = sqlite;
        }

        internal SqliteTransaction Sqlite { get; }

        protected override DbConnection DbConnection => _connection;
        public override IsolationLevel IsolationLevel => Sqlite.IsolationLevel;

        public override void Commit() => Sqlite.Commit();
        public override void Rollback() => Sqlite.Rollback();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Sqlite.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeCommand : DbCommand
    {
        private static readonly Regex Identity = new Regex(@"\bInt NOT NULL IDENTITY\b", RegexOptions.IgnoreCase);
        private static readonly Regex IdentityQuery = new Regex(@"CONVERT\s*\(\s*Int\s*,\s*@@IDENTITY\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex Top = new Regex(@"^(\s*SELECT\s+)TOP\s*\((\d+)\)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly SqliteCommand _sqlite = new SqliteCommand();
        private SqlCeConnection _connection;
        private SqlCeTransaction _transaction;

        /// <summary>
        /// An identity column becomes SQLite's rowid (an INTEGER column under the table's primary
        /// key), @@IDENTITY its last_insert_rowid(), and TOP (n) a LIMIT n.
        /// </summary>
        public override string CommandText
        {
            // Unlike SQL Server Compact, the getter returns the rewritten SQLite text, not the
            // text that was set.
            get => _sqlite.CommandText;
            set
            {
                string text = Identity.Replace(value, "INTEGER NOT NULL");
                text = IdentityQuery.Replace(text, "last_insert_rowid()");
                // For example, "SELECT TOP (5) Id FROM T" becomes "SELECT  Id FROM T LIMIT 5"; the
                // pattern is anchored at the start, so only a TOP right after the statement's
                // opening SELECT is rewritten.
                _sqlite.CommandText = Top.Replace(text, "$1$3 LIMIT $2");
            }
        }

        public override int CommandTimeout
        {
            get => _sqlite.CommandTimeout;
            set => _sqlite.CommandTimeout = value;
        }

        public override CommandType CommandType
        {
            get => _sqlite.CommandType;
            set => _sqlite.CommandType = value;
        }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource
        {
            get => _sqlite.UpdatedRowSource;
            set => _sqlite.UpdatedRowSource = value;
        }

        protected override DbConnection DbConnection
        {
            get => _connection;
            set
            {
                _connection = (SqlCeConnection)value;
                _sqlite.Connection = _connection?.Sqlite;
            }
        }

        protected override DbTransaction DbTransaction
        {
            get => _transaction;
            set
            {
                _transaction = (SqlCeTransaction)value;
                _sqlite.Transaction = _transaction?.Sqlite;
            }
        }

        protected override DbParameterCollection DbParameterCollection => _sqlite.Parameters;

        public override void Cancel() => _sqlite.Cancel();
        public override int ExecuteNonQuery() => _sqlite.ExecuteNonQuery();
        public override object ExecuteScalar() => _sqlite.ExecuteScalar();
        public override void Prepare() => _sqlite.Prepare();

        protected override DbParameter CreateDbParameter() => _sqlite.CreateParameter();

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) =>
            new SqlCeDataReader(_sqlite.ExecuteReader(behavior));

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _sqlite.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>LINQ to SQL compiles its row readers against this type, found by name.</summary>
    public sealed class SqlCeDataReader : DbDataReader
    {
        private readonly SqliteDataReader _sqlite;

        internal SqlCeDataReader(SqliteDataReader sqlite) => _sqlite = sqlite;

        public override int Depth => _sqlite.Depth;
        public override int FieldCount => _sqlite.FieldCount;
        public override bool HasRows => _sqlite.HasRows;
        public override bool IsClosed => _sqlite.IsClosed;
        public override int RecordsAffected => _sqlite.RecordsAffected;
        public override object this[int ordinal] => _sqlite[ordinal];
        public override object this[string name] => _sqlite[name];

        public override bool GetBoolean(int ordinal) => _sqlite.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => _sqlite.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) =>
            _sqlite.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => _sqlite.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) =>
            _sqlite.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => _sqlite.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => _sqlite.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => _sqlite.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => _sqlite.GetDouble(ordinal);
        public override IEnumerator GetEnumerator() => _sqlite.GetEnumerator();
        public override Type GetFieldType(int ordinal) => _sqlite.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => _sqlite.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => _sqlite.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => _sqlite.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => _sqlite.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => _sqlite.GetInt64(ordinal);
        public override string GetName(int ordinal) => _sqlite.GetName(ordinal);
        public override int GetOrdinal(string name) => _sqlite.GetOrdinal(name);
        public override DataTable GetSchemaTable() => _sqlite.GetSchemaTable();
        public override string GetString(int ordinal) => _sqlite.GetString(ordinal);
        public override object GetValue(int ordinal) => _sqlite.GetValue(ordinal);
        public override int GetValues(object[] values) => _sqlite.GetValues(values);
        public override bool IsDBNull(int ordinal) => _sqlite.IsDBNull(ordinal);
        public override bool NextResult() => _sqlite.NextResult();
        public override bool Read() => _sqlite.Read();
        public override void Close() => _sqlite.Close();
    }
}
