// Stand-in for SQL Server (System.Data.SqlClient): the same types over SQLite (Mono.Data.Sqlite). A server and its
// databases are the scripts $HOST_STANDIN_DIR/sqlserver/<server>/<database>.sql (a named instance host\INST is the
// folder <host>/<INST>), run into a fresh in-memory database, with a schema "sys" for the catalog views, when a
// connection opens or changes database. A server or database with no script refuses the connection. @@SERVERNAME
// and DB_NAME() answer for the connection, the schema dbo is the database's own (msdb.dbo.t is msdb.t, for a script
// that attaches msdb), and ISNULL, GETDATE and CHARINDEX are registered as functions.
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnection : IDisposable
    {
        private readonly string server;
        private string database;
        internal SqliteConnection sqlite;

        static SqlConnection()
        {
            SqliteFunction.RegisterFunction(typeof(IsNullFunction));
            SqliteFunction.RegisterFunction(typeof(GetDateFunction));
            SqliteFunction.RegisterFunction(typeof(CharIndexFunction));
        }

        public SqlConnection(string connectionString)
        {
            foreach (string part in connectionString.Split(';'))
            {
                string[] pair = part.Split(new[] { '=' }, 2);
                string name = pair[0].Trim().ToLowerInvariant();
                if (name == "server" || name == "data source")
                {
                    server = Regex.Replace(pair[1].Trim(), @"^tcp:|,\d*$", "");
                }
                else if (name == "database" || name == "initial catalog")
                {
                    database = pair[1].Trim();
                }
            }
        }

        public ConnectionState State
        {
            get { return sqlite == null ? ConnectionState.Closed : sqlite.State; }
        }

        public void Open()
        {
            Load(database ?? "master");
        }

        public void ChangeDatabase(string databaseName)
        {
            Load(databaseName);
        }

        private void Load(string databaseName)
        {
            string serverDir = Path.Combine(Environment.GetEnvironmentVariable("HOST_STANDIN_DIR") ?? ".", "sqlserver", server.Replace('\\', '/'));
            if (!Directory.Exists(serverDir))
            {
                // A failed connection throws InvalidOperationException in this stub, where
                // SqlClient throws SqlException.
                throw new InvalidOperationException("A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible: " + server);
            }
            string script = Path.Combine(serverDir, databaseName + ".sql");
            if (!File.Exists(script))
            {
                throw new InvalidOperationException("Cannot open database \"" + databaseName + "\" requested by the login. The login failed.");
            }
            Close();
            sqlite = new SqliteConnection("Data Source=:memory:");
            sqlite.Open();
            database = databaseName;
            using (SqliteCommand command = sqlite.CreateCommand())
            {
                command.CommandText = "ATTACH DATABASE ':memory:' AS sys; " + File.ReadAllText(script);
                command.ExecuteNonQuery();
            }
        }

        internal string Resolve(string query)
        {
            query = Regex.Replace(query, @"\bdbo\.", "", RegexOptions.IgnoreCase);
            return Regex.Replace(Regex.Replace(query, "@@SERVERNAME", "'" + server.Replace("'", "''") + "'", RegexOptions.IgnoreCase),
                @"DB_NAME\(\s*\)", "'" + database.Replace("'", "''") + "'", RegexOptions.IgnoreCase);
        }

        public void Close()
        {
            sqlite?.Dispose();
            sqlite = null;
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Does nothing in this stub, since no connections are pooled; SqlClient empties its
        /// connection pools here.
        /// </summary>
        public static void ClearAllPools()
        {
        }

        [SqliteFunction(Name = "ISNULL", Arguments = 2, FuncType = FunctionType.Scalar)]
        private class IsNullFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                return args[0] == null || args[0] is DBNull ? args[1] : args[0];
            }
        }

        [SqliteFunction(Name = "GETDATE", Arguments = 0, FuncType = FunctionType.Scalar)]
        private class GetDateFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                // Returns text in this stub, where SQL Server's GETDATE returns a datetime value.
                return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            }
        }

        [SqliteFunction(Name = "CHARINDEX", Arguments = 2, FuncType = FunctionType.Scalar)]
        private class CharIndexFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                return Convert.ToString(args[1]).IndexOf(Convert.ToString(args[0]), StringComparison.OrdinalIgnoreCase) + 1;
            }
        }
    }

    public class SqlCommand : IDisposable
    {
        private readonly SqliteCommand command;

        public SqlCommand(string commandText, SqlConnection connection)
        {
            // This stub checks for an open connection when the command is built; SqlClient checks
            // only when the command runs.
            if (connection.sqlite == null)
            {
                throw new InvalidOperationException("ExecuteReader requires an open and available Connection.");
            }
            command = connection.sqlite.CreateCommand();
            command.CommandText = connection.Resolve(commandText);
        }

        public int CommandTimeout
        {
            get { return command.CommandTimeout; }
            set { command.CommandTimeout = value; }
        }

        public SqlDataReader ExecuteReader()
        {
            return new SqlDataReader(command.ExecuteReader());
        }

        public void Dispose()
        {
            command.Dispose();
        }
    }

    public class SqlDataReader : IDisposable
    {
        private readonly SqliteDataReader reader;

        internal SqlDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        public bool Read()
        {
            return reader.Read();
        }

        public object this[string name]
        {
            get { return reader[name]; }
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }
}
