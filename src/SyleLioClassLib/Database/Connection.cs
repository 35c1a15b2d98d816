using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace SyleLioClassLib.Database
{
    /// <summary>
    /// A connection to the MFA database (MariaDB). Server, database and login come from the
    /// appSettings Connection.Server ("host" or "host,port"), Connection.Database,
    /// Connection.Username and Connection.Password. Each session adds MSSQL to its sql_mode, so
    /// T-SQL names in brackets ([Partner Id]) run unchanged. Values are always bound as
    /// parameters @p0, @p1, ... in the order given.
    /// </summary>
    public partial class Connection : IDisposable
    {
        /// <summary>When set (tests, tools), used instead of the appSettings.</summary>
        public static string ConnectionStringOverride { get; set; }

        private MySqlConnection _connection;
        private string _lastError = string.Empty;

        /// <summary>The MySqlConnector connection.</summary>
        public MySqlConnection DbConnection
        {
            get
            {
                return _connection;
            }
        }

        /// <summary>The open MySqlConnector connection, for pages that run their own commands on it.</summary>
        public MySqlConnection SqlConn
        {
            get
            {
                return _connection;
            }
        }

        /// <summary>The connection string: the override, else the appSettings (null when no server is set).</summary>
        public static string BuildConnectionString()
        {
            // the override, taking no part in System.Transactions
            if (!string.IsNullOrEmpty(ConnectionStringOverride))
            {
                MySqlConnectionStringBuilder overrideBuilder = new MySqlConnectionStringBuilder(ConnectionStringOverride);
                overrideBuilder.AutoEnlist = false;
                return overrideBuilder.ConnectionString;
            }

            // else the appSettings
            NameValueCollection settings = ConfigurationManager.AppSettings;
            string server = settings["Connection.Server"];
            if (string.IsNullOrEmpty(server))
            {
                return null;
            }

            // "host" or "host,port"
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder();
            string[] parts = server.Split(',', ':');
            builder.Server = parts[0].Trim();
            uint port;
            if (parts.Length > 1 && uint.TryParse(parts[1].Trim(), out port))
            {
                builder.Port = port;
            }

            builder.Database = settings["Connection.Database"] ?? "MfaDb";
            builder.UserID = settings["Connection.Username"];
            builder.Password = settings["Connection.Password"];
            builder.AllowUserVariables = true;
            builder.ConvertZeroDateTime = true;
            // nothing takes part in System.Transactions: under Mono's WCF an ambient transaction
            // would otherwise open an XA branch that is never ended
            builder.AutoEnlist = false;
            return builder.ConnectionString;
        }

        /// <summary>Prepares the connection without opening it.</summary>
        public bool Connect()
        {
            return Connect(false);
        }

        /// <summary>
        /// Prepares the connection; with open = true it is opened at once. False when no
        /// connection is configured or the server can't be reached (GetLastError tells why).
        /// </summary>
        public bool Connect(bool open)
        {
            try
            {
                string connectionString = BuildConnectionString();
                if (string.IsNullOrEmpty(connectionString))
                {
                    _lastError = "No database connection configured (appSetting Connection.Server).";
                    return false;
                }
                _connection = new MySqlConnection(connectionString);
                if (open)
                {
                    OpenConnection();
                }

                return true;
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                _connection = null;
                return false;
            }
        }

        /// <summary>Opens the connection (prepared first when it is not) and adds MSSQL to the session's sql_mode.</summary>
        public void OpenConnection()
        {
            // prepared, and not open yet
            if (_connection == null && !Connect(false))
            {
                throw new InvalidOperationException(_lastError);
            }

            if (_connection.State == ConnectionState.Open)
            {
                return;
            }

            // open, with T-SQL's [bracket] names
            _connection.Open();
            using (MySqlCommand command = new MySqlCommand("SET SESSION sql_mode = CONCAT(@@sql_mode, ',MSSQL')", _connection))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>Closes the connection; an error is kept for GetLastError.</summary>
        public void CloseConnection()
        {
            try
            {
                _connection?.Close();
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
            }
        }

        public void Dispose()
        {
            CloseConnection();
            _connection?.Dispose();
            _connection = null;
        }

        public string GetLastError()
        {
            return _lastError;
        }

        internal void SetLastError(string error)
        {
            _lastError = error;
        }

        /// <summary>A command of the statement in MariaDB's form with its values bound as @p0, @p1 ... (null as NULL).</summary>
        private MySqlCommand Command(string sql, object[] args)
        {
            OpenConnection();
            MySqlCommand command = new MySqlCommand(MariaDbSql(sql), _connection);
            for (int index = 0; index < args.Length; index++)
            {
                command.Parameters.AddWithValue("@p" + index, args[index] ?? DBNull.Value);
            }

            return command;
        }

        /// <summary>A term of a string chain: a [bracketed name] or a 'literal'.</summary>
        private const string ChainTerm = @"(?:\[[^\]]+\]|'(?:[^']|'')*')";

        /// <summary>Two or more terms joined by +.</summary>
        private static readonly Regex StringChain = new Regex(ChainTerm + @"(?:\s*\+\s*" + ChainTerm + ")+");

        /// <summary>SELECT TOP n / TOP(n) of a statement.</summary>
        private static readonly Regex SelectTop = new Regex(@"^(\s*SELECT\s+)TOP\s*\(?\s*(\d+)\s*\)?\s+", RegexOptions.IgnoreCase);

        /// <summary>
        /// The code's T-SQL in the form MariaDB takes: SELECT TOP n gives LIMIT n at the
        /// end, and names and literals joined by + (with a literal among them) are joined by
        /// CONCAT, as SQL Server joins strings with +.
        /// </summary>
        internal static string MariaDbSql(string sql)
        {
            // TOP n becomes a LIMIT at the end of the statement
            Match top = SelectTop.Match(sql);
            if (top.Success)
            {
                sql = top.Groups[1].Value + sql.Substring(top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[2].Value;
            }
            // strings joined by + become CONCAT(...)
            return StringChain.Replace(sql, ConcatStringChain);
        }

        /// <summary>A chain of names and literals joined by +: CONCAT of them when a literal is among them, else as it is.</summary>
        private static string ConcatStringChain(Match chain)
        {
            // the terms, and whether one is a literal
            MatchCollection terms = Regex.Matches(chain.Value, ChainTerm);
            bool hasLiteral = false;
            List<string> parts = new List<string>();
            foreach (Match term in terms)
            {
                hasLiteral |= term.Value.StartsWith("'");
                parts.Add(term.Value);
            }

            // names alone are added up as SQL Server would
            if (!hasLiteral)
            {
                return chain.Value;
            }
            return "CONCAT(" + string.Join(", ", parts) + ")";
        }

        /// <summary>Runs a query and returns its rows.</summary>
        public DataTable Select(string sql, params object[] args)
        {
            using (MySqlCommand command = Command(sql, args))
            using (MySqlDataReader reader = command.ExecuteReader())
            {
                DataTable table = new DataTable();
                table.Load(reader);
                // the rows come without the schema's rules (as a SQL Server data adapter fills
                // them): callers add their own rows and columns, such as an "All" item of a list
                table.Constraints.Clear();
                foreach (DataColumn column in table.Columns)
                {
                    column.AllowDBNull = true;
                    column.ReadOnly = false;
                    column.MaxLength = -1;
                }
                return table;
            }
        }

        /// <summary>Runs a statement and returns the number of rows it changed.</summary>
        public int Execute(string sql, params object[] args)
        {
            using (MySqlCommand command = Command(sql, args))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>Runs an INSERT and returns the new row's identity.</summary>
        public int Insert(string sql, params object[] args)
        {
            using (MySqlCommand command = Command(sql, args))
            {
                command.ExecuteNonQuery();
                return (int)command.LastInsertedId;
            }
        }

        /// <summary>Runs a query and returns the first column of its first row (null for NULL or no row).</summary>
        public object Scalar(string sql, params object[] args)
        {
            using (MySqlCommand command = Command(sql, args))
            {
                object value = command.ExecuteScalar();
                if (value == DBNull.Value)
                {
                    return null;
                }
                return value;
            }
        }
    }
}
