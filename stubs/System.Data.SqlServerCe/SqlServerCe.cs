// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which is not to be had here. It holds
// only the members that Mews.Net.Nntp.Cache calls and does the work through SQLite with
// Mono.Data.Sqlite: a cache file is an SQLite database. Two pieces of SQL Server Compact's dialect
// are turned into SQLite's: "int IDENTITY(1,1) PRIMARY KEY" and "@@IDENTITY".
namespace System.Data.SqlServerCe
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Mono.Data.Sqlite;

    /// <summary>How Seek finds a row; only an equal key is looked for.</summary>
    public enum DbSeekOptions
    {
        FirstEqual,
        LastEqual,
        AfterEqual,
        BeforeEqual,
    }

    [Flags]
    public enum ResultSetOptions
    {
        None = 0,
        Updatable = 1,
        Scrollable = 2,
        Sensitive = 4,
        Insensitive = 8,
    }

    /// <summary>Creates the database file named by "Data Source=".</summary>
    public sealed class SqlCeEngine : IDisposable
    {
        private readonly string connectionString;

        public SqlCeEngine(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public void CreateDatabase()
        {
            SqliteConnection.CreateFile(new SqliteConnectionStringBuilder(this.connectionString).DataSource);
        }

        public void Dispose()
        {
        }
    }

    public sealed class SqlCeConnection : IDisposable
    {
        internal readonly SqliteConnection Inner;

        public SqlCeConnection(string connectionString)
        {
            this.Inner = new SqliteConnection(connectionString);
        }

        public void Open()
        {
            this.Inner.Open();
        }

        public void Dispose()
        {
            this.Inner.Dispose();
        }
    }

    public sealed class SqlCeParameterCollection
    {
        private readonly SqliteCommand command;

        internal SqlCeParameterCollection(SqliteCommand command)
        {
            this.command = command;
        }

        public void AddWithValue(string parameterName, object value)
        {
            this.command.Parameters.AddWithValue(parameterName, value ?? DBNull.Value);
        }
    }

    /// <summary>
    /// A text command runs its SQL; a TableDirect command names a table, read through Seek on the
    /// table's primary key.
    /// </summary>
    public sealed class SqlCeCommand : IDisposable
    {
        private readonly SqlCeConnection connection;
        private readonly SqliteCommand inner;

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            this.connection = connection;
            this.CommandText = commandText;
            this.inner = connection.Inner.CreateCommand();
            this.Parameters = new SqlCeParameterCollection(this.inner);
        }

        public string CommandText { get; set; }

        public CommandType CommandType { get; set; }

        public SqlCeParameterCollection Parameters { get; private set; }

        public int ExecuteNonQuery()
        {
            return this.Prepare().ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            return this.Prepare().ExecuteScalar();
        }

        public SqlCeDataReader ExecuteReader()
        {
            return this.CommandType == CommandType.TableDirect ? new SqlCeDataReader(this.connection.Inner, this.CommandText) : new SqlCeDataReader(this.Prepare());
        }

        public SqlCeResultSet ExecuteResultSet(ResultSetOptions options)
        {
            return new SqlCeResultSet(this.connection.Inner, this.CommandText);
        }

        public void Dispose()
        {
            this.inner.Dispose();
        }

        private SqliteCommand Prepare()
        {
            var text = Regex.Replace(this.CommandText, @"\bint\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY", RegexOptions.IgnoreCase);
            this.inner.CommandText = text.Replace("@@IDENTITY", "last_insert_rowid()");
            return this.inner;
        }
    }

    /// <summary>
    /// The rows that a query gave, read one at a time; for a table, the rows that Seek found.
    /// </summary>
    public class SqlCeDataReader : IDisposable
    {
        private readonly SqliteConnection connection;
        private readonly string table;
        private List<string> names = new List<string>();
        private List<object[]> rows = new List<object[]>();
        private int index = -1;

        internal SqlCeDataReader(SqliteCommand command)
        {
            this.Load(command);
        }

        internal SqlCeDataReader(SqliteConnection connection, string table)
        {
            this.connection = connection;
            this.table = table;
        }

        public object this[string name]
        {
            get { return this.rows[this.index][this.GetOrdinal(name)]; }
        }

        public bool Read()
        {
            return ++this.index < this.rows.Count;
        }

        public int GetOrdinal(string name)
        {
            return this.names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Finds the rows whose primary key equals the given values; Read then gives the first.
        /// </summary>
        public bool Seek(DbSeekOptions dbSeekOptions, params object[] index)
        {
            var keys = this.GetPrimaryKey();
            using (var command = this.connection.CreateCommand())
            {
                command.CommandText = "SELECT * FROM [" + this.table + "] WHERE " + string.Join(" AND ", keys.Select((key, i) => "[" + key + "] = @k" + i));
                for (int i = 0; i < keys.Count; i++)
                {
                    command.Parameters.AddWithValue("@k" + i, index[i]);
                }

                this.Load(command);
            }

            return this.rows.Count > 0;
        }

        public void Dispose()
        {
            this.rows = null;
        }

        internal object[] CurrentRow
        {
            get { return this.rows[this.index]; }
        }

        internal string Table
        {
            get { return this.table; }
        }

        internal SqliteConnection Connection
        {
            get { return this.connection; }
        }

        internal List<string> GetPrimaryKey()
        {
            return this.GetTableInfo().Where(column => Convert.ToInt32(column[5]) > 0).Select(column => (string)column[1]).ToList();
        }

        /// <summary>
        /// PRAGMA table_info: cid, name, type, notnull, dflt_value, pk.
        /// </summary>
        internal List<object[]> GetTableInfo()
        {
            using (var command = this.connection.CreateCommand())
            {
                command.CommandText = "PRAGMA table_info([" + this.table + "])";
                using (var reader = command.ExecuteReader())
                {
                    var result = new List<object[]>();
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        result.Add(values);
                    }

                    return result;
                }
            }
        }

        private void Load(SqliteCommand command)
        {
            using (var reader = command.ExecuteReader())
            {
                this.names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
                this.rows = new List<object[]>();
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    for (int i = 0; i < values.Length; i++)
                    {
                        // An identity column, made an SQLite rowid, stays an int as it was declared.
                        if (values[i] is long && reader.GetDataTypeName(i) == "INTEGER")
                        {
                            values[i] = (int)(long)values[i];
                        }
                    }

                    this.rows.Add(values);
                }
            }

            this.index = -1;
        }
    }

    /// <summary>
    /// An updatable view of a table: SetValue changes the current row, Update writes it.
    /// </summary>
    public sealed class SqlCeResultSet : SqlCeDataReader
    {
        private readonly Dictionary<int, object> changes = new Dictionary<int, object>();

        internal SqlCeResultSet(SqliteConnection connection, string table)
            : base(connection, table)
        {
        }

        /// <summary>
        /// A row a column, with ColumnName and ColumnSize (the size that its type names, such as
        /// nvarchar(100); 0 where it names none).
        /// </summary>
        public DataTable GetSchemaTable()
        {
            var schema = new DataTable();
            schema.Columns.Add("ColumnName", typeof(string));
            schema.Columns.Add("ColumnSize", typeof(int));
            foreach (var column in this.GetTableInfo())
            {
                var size = Regex.Match((string)column[2], @"\((\d+)\)");
                schema.Rows.Add((string)column[1], size.Success ? int.Parse(size.Groups[1].Value) : 0);
            }

            return schema;
        }

        public void SetValue(int ordinal, object value)
        {
            this.changes[ordinal] = value ?? DBNull.Value;
        }

        public void Update()
        {
            var keys = this.GetPrimaryKey();
            var names = this.GetTableInfo().Select(column => (string)column[1]).ToList();
            using (var command = this.Connection.CreateCommand())
            {
                command.CommandText = "UPDATE [" + this.Table + "] SET " + string.Join(", ", this.changes.Keys.Select(ordinal => "[" + names[ordinal] + "] = @v" + ordinal)) +
                    " WHERE " + string.Join(" AND ", keys.Select((key, i) => "[" + key + "] = @k" + i));
                foreach (var change in this.changes)
                {
                    command.Parameters.AddWithValue("@v" + change.Key, change.Value);
                }

                for (int i = 0; i < keys.Count; i++)
                {
                    command.Parameters.AddWithValue("@k" + i, this.CurrentRow[names.IndexOf(keys[i])]);
                }

                command.ExecuteNonQuery();
            }

            foreach (var change in this.changes)
            {
                this.CurrentRow[change.Key] = change.Value;
            }

            this.changes.Clear();
        }
    }
}
