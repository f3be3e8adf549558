// Stand-in de System.Data.SqlClient: no hay SQL Server en estas maquinas.
// Solo los miembros que llama src/, que pasan el trabajo a MariaDB por MySqlConnector
// (el esquema dbo de SQL Server es la base de datos dbo de MariaDB). Ver README.
using MySqlConnector;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Data.SqlClient
{
    public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlConnectionStringBuilder()
        {
        }

        public SqlConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Keys are read and written only under these exact names, so a string that uses a synonym
        /// such as Server or Database leaves DataSource or InitialCatalog empty here, while
        /// SqlClient's builder maps those synonyms onto the same properties.
        /// </summary>
        public string DataSource { get => Get("Data Source"); set => this["Data Source"] = value; }
        public string InitialCatalog { get => Get("Initial Catalog"); set => this["Initial Catalog"] = value; }
        public string UserID { get => Get("User ID"); set => this["User ID"] = value; }
        public string Password { get => Get("Password"); set => this["Password"] = value; }
        public string WorkstationID { get => Get("Workstation ID"); set => this["Workstation ID"] = value; }

        private string Get(string key)
        {
            return TryGetValue(key, out object value) ? Convert.ToString(value) : "";
        }
    }

    public sealed class SqlConnection : IDisposable
    {
        internal readonly MySqlConnection Inner;

        /// <summary>
        /// Unlike SqlClient, which connects to SQL Server, this builds a MariaDB connection string
        /// that carries over only the server, port, database, user and password, so other keys such
        /// as WorkstationID are dropped.
        /// </summary>
        public SqlConnection(string connectionString)
        {
            //Data Source "servidor,puerto" de SQL Server
            SqlConnectionStringBuilder _sql = new SqlConnectionStringBuilder(connectionString);
            string[] _server = _sql.DataSource.Split(',');
            MySqlConnectionStringBuilder _maria = new MySqlConnectionStringBuilder
            {
                Server = _server[0].Trim(),
                Database = _sql.InitialCatalog,
                UserID = _sql.UserID,
                Password = _sql.Password
            };
            if (_server.Length > 1) _maria.Port = uint.Parse(_server[1].Trim());
            Inner = new MySqlConnection(_maria.ConnectionString);
        }

        public ConnectionState State => Inner.State;

        public void Open()
        {
            Inner.Open();
            //MSSQL: MariaDB acepta los nombres entre [corchetes]
            using (MySqlCommand _mode = new MySqlCommand("SET SESSION sql_mode='MSSQL'", Inner))
            {
                _mode.ExecuteNonQuery();
            }
        }

        public void Close()
        {
            Inner.Close();
        }

        public void Dispose()
        {
            Inner.Dispose();
        }

        public SqlTransaction BeginTransaction()
        {
            return new SqlTransaction(Inner.BeginTransaction());
        }

        //Solo la coleccion "ProcedureParameters" con restricciones {catalogo, esquema, nombre}.
        public DataTable GetSchema(string collectionName, string[] restrictionValues)
        {
            DataTable _table = new DataTable(collectionName);
            using (MySqlCommand _command = new MySqlCommand("SELECT SPECIFIC_SCHEMA, SPECIFIC_NAME, ORDINAL_POSITION, PARAMETER_MODE, PARAMETER_NAME, DATA_TYPE"
                + " FROM information_schema.PARAMETERS WHERE SPECIFIC_SCHEMA = DATABASE() AND SPECIFIC_NAME = @name AND PARAMETER_NAME IS NOT NULL"
                + " ORDER BY ORDINAL_POSITION", Inner))
            {
                // collectionName and the catalog and schema restrictions are ignored, and only the
                // current database is searched by procedure name, whereas SqlClient's GetSchema
                // serves many collections and filters on every non-null restriction.
                _command.Parameters.AddWithValue("@name", restrictionValues[2]);
                using (MySqlDataReader _reader = _command.ExecuteReader())
                {
                    _table.Load(_reader);
                }
            }
            return _table;
        }
    }

    public sealed class SqlTransaction : IDisposable
    {
        internal readonly MySqlTransaction Inner;

        internal SqlTransaction(MySqlTransaction inner)
        {
            Inner = inner;
        }

        public void Commit()
        {
            Inner.Commit();
        }

        public void Rollback()
        {
            Inner.Rollback();
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    public sealed class SqlParameter
    {
        internal readonly MySqlParameter Inner;

        internal SqlParameter(MySqlParameter inner)
        {
            Inner = inner;
        }

        public object Value { get => Inner.Value; set => Inner.Value = value; }
    }

    public sealed class SqlParameterCollection
    {
        private readonly MySqlParameterCollection _inner;

        internal SqlParameterCollection(MySqlParameterCollection inner)
        {
            _inner = inner;
        }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType)
        {
            MySqlParameter _parameter = new MySqlParameter { ParameterName = parameterName };
            // Every type but Image is dropped, leaving MySqlConnector to infer the type from the
            // value, while SqlClient keeps the given SqlDbType on the parameter.
            if (sqlDbType == SqlDbType.Image) _parameter.MySqlDbType = MySqlDbType.LongBlob;
            return new SqlParameter(_inner.Add(_parameter));
        }

        public SqlParameter AddWithValue(string parameterName, object value)
        {
            return new SqlParameter(_inner.AddWithValue(parameterName, value));
        }
    }

    public sealed class SqlCommand : IDisposable
    {
        internal readonly MySqlCommand Inner = new MySqlCommand();
        private SqlConnection _connection;
        private SqlTransaction _transaction;

        public SqlCommand()
        {
            Parameters = new SqlParameterCollection(Inner.Parameters);
        }

        public SqlCommand(string cmdText, SqlConnection connection) : this()
        {
            CommandText = cmdText;
            Connection = connection;
        }

        public string CommandText { get; set; }
        public SqlParameterCollection Parameters { get; }
        public int CommandTimeout { get => Inner.CommandTimeout; set => Inner.CommandTimeout = value; }
        public CommandType CommandType { get => Inner.CommandType; set => Inner.CommandType = value; }
        public SqlConnection Connection { get => _connection; set { _connection = value; Inner.Connection = value?.Inner; } }
        public SqlTransaction Transaction { get => _transaction; set { _transaction = value; Inner.Transaction = value?.Inner; } }

        public int ExecuteNonQuery()
        {
            // The text is rewritten by TSql.ToMariaDb before it runs, whereas SqlClient sends
            // CommandText unchanged.
            PrepareText();
            return Inner.ExecuteNonQuery();
        }

        internal void PrepareText()
        {
            Inner.CommandText = CommandType == CommandType.Text ? TSql.ToMariaDb(CommandText) : CommandText;
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    public sealed class SqlDataAdapter
    {
        public SqlDataAdapter(SqlCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }

        public SqlCommand SelectCommand { get; }

        public int Fill(DataSet dataSet, string srcTable)
        {
            return WithOpenConnection(SelectCommand.Connection, () =>
            {
                SelectCommand.PrepareText();
                return new MySqlDataAdapter(SelectCommand.Inner).Fill(dataSet, srcTable);
            });
        }

        //Como SQL Server: abre la conexion cerrada y la vuelve a cerrar.
        internal static T WithOpenConnection<T>(SqlConnection connection, Func<T> work)
        {
            bool _wasClosed = connection.State != ConnectionState.Open;
            if (_wasClosed) connection.Open();
            try
            {
                return work();
            }
            finally
            {
                if (_wasClosed) connection.Close();
            }
        }
    }

    //Textos INSERT, UPDATE y DELETE en la forma de SQL Server, con @p1, @p2... en el orden de las columnas del select.
    public sealed class SqlCommandBuilder
    {
        private readonly SqlDataAdapter _adapter;
        private string _table;
        private List<string> _columns;

        public SqlCommandBuilder(SqlDataAdapter adapter)
        {
            _adapter = adapter;
        }

        public SqlCommand GetInsertCommand()
        {
            ReadColumns();
            return new SqlCommand(string.Format("INSERT INTO {0} ({1}) VALUES ({2})", _table,
                string.Join(", ", _columns), string.Join(", ", _columns.Select((c, i) => "@p" + (i + 1)))), null);
        }

        public SqlCommand GetUpdateCommand()
        {
            ReadColumns();
            return new SqlCommand(string.Format("UPDATE {0} SET {1} WHERE {2}", _table,
                string.Join(", ", _columns.Select((c, i) => c + " = @p" + (i + 1))), Where(_columns.Count)), null);
        }

        public SqlCommand GetDeleteCommand()
        {
            ReadColumns();
            return new SqlCommand(string.Format("DELETE FROM {0} WHERE {1}", _table, Where(0)), null);
        }

        //Concurrencia optimista: compara todas las columnas leidas, asi no hace falta la clave.
        private string Where(int offset)
        {
            // Each column is tested with a plain =, so a row whose original value is NULL never
            // matches; SqlClient's builder adds IS NULL tests with extra parameters for nullable
            // columns and refuses update and delete commands when the select returns no key
            // column.
            return "(" + string.Join(" AND ", _columns.Select((c, i) => "(" + c + " = @p" + (offset + i + 1) + ")")) + ")";
        }

        //Lee una sola vez la tabla y las columnas del select.
        private void ReadColumns()
        {
            if (_columns != null) return;
            SqlCommand _select = _adapter.SelectCommand;
            DataTable _schema = SqlDataAdapter.WithOpenConnection(_select.Connection, () =>
            {
                _select.PrepareText();
                using (MySqlDataReader _reader = _select.Inner.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    return _reader.GetSchemaTable();
                }
            });
            DataRow _first = _schema.Rows[0];
            _table = string.Format("[{0}].[{1}]", _first["BaseSchemaName"], _first["BaseTableName"]);
            _columns = _schema.Rows.Cast<DataRow>().Select(r => "[" + r["BaseColumnName"] + "]").ToList();
        }
    }

    public sealed class SqlBulkCopyColumnMappingCollection
    {
        internal readonly List<KeyValuePair<string, string>> Items = new List<KeyValuePair<string, string>>();

        public void Add(string sourceColumn, string destinationColumn)
        {
            Items.Add(new KeyValuePair<string, string>(sourceColumn, destinationColumn));
        }
    }

    //Inserta las filas en DestinationTableName en una sola transaccion (un solo lote, como BatchSize 0).
    public sealed class SqlBulkCopy : IDisposable
    {
        private readonly SqlConnection _connection;

        public SqlBulkCopy(SqlConnection connection)
        {
            _connection = connection;
        }

        public string DestinationTableName { get; set; }
        public int BulkCopyTimeout { get; set; }
        public SqlBulkCopyColumnMappingCollection ColumnMappings { get; } = new SqlBulkCopyColumnMappingCollection();

        public void WriteToServer(DataTable table)
        {
            List<KeyValuePair<string, string>> _mappings = ColumnMappings.Items;
            if (_mappings.Count == 0) _mappings = MapByOrdinal(table);
            string _insert = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", DestinationTableName,
                string.Join(", ", _mappings.Select(m => "[" + m.Value + "]")), string.Join(", ", _mappings.Select((m, i) => "@p" + i)));
            using (MySqlTransaction _transaction = _connection.Inner.BeginTransaction())
            {
                foreach (DataRow _row in table.Rows)
                {
                    using (MySqlCommand _command = new MySqlCommand(_insert, _connection.Inner, _transaction))
                    {
                        // The timeout applies to each row's INSERT separately, while SqlClient's
                        // BulkCopyTimeout limits the whole copy.
                        _command.CommandTimeout = BulkCopyTimeout;
                        for (int i = 0; i < _mappings.Count; i++) _command.Parameters.AddWithValue("@p" + i, _row[_mappings[i].Key]);
                        _command.ExecuteNonQuery();
                    }
                }
                _transaction.Commit();
            }
        }

        //Sin ColumnMappings, SQL Server empareja las columnas por su posicion.
        private List<KeyValuePair<string, string>> MapByOrdinal(DataTable table)
        {
            using (MySqlCommand _command = new MySqlCommand("SELECT * FROM " + DestinationTableName + " LIMIT 0", _connection.Inner))
            using (MySqlDataReader _reader = _command.ExecuteReader())
            {
                return table.Columns.Cast<DataColumn>().Select(c => new KeyValuePair<string, string>(c.ColumnName, _reader.GetName(c.Ordinal))).ToList();
            }
        }

        public void Dispose()
        {
        }
    }

    //El T-SQL que escribe src/, llevado a MariaDB.
    internal static class TSql
    {
        private static readonly Regex Top = new Regex(@"^(\s*(/\*.*?\*/|--[^\n]*\n))*\s*select\s+(?<top>top\s+(?<n>\d+))\s", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex StarFrom = new Regex(@",\s*\*\s+from\s*\(", RegexOptions.IgnoreCase);
        private static readonly Regex Alias = new Regex(@"\G\s*(?:as\s+)?(\w+)", RegexOptions.IgnoreCase);

        public static string ToMariaDb(string text)
        {
            text = Regex.Replace(text, @"(?<=^|\s)--(?=\S)", "-- ", RegexOptions.Multiline);
            text = Regex.Replace(text, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\bWITH\s*\(\s*NOLOCK\s*\)", "", RegexOptions.IgnoreCase);
            text = QualifyStar(text);
            Match _top = Top.Match(text);
            if (_top.Success)
            {
                Group _group = _top.Groups["top"];
                text = text.Remove(_group.Index, _group.Length) + "\nLIMIT " + _top.Groups["n"].Value;
            }
            return text;
        }

        //"select x, * from (...) as A" -> "select x, A.* from (...) as A"
        private static string QualifyStar(string text)
        {
            Match _match = StarFrom.Match(text);
            while (_match.Success)
            {
                int _depth = 0;
                int _end = _match.Index + _match.Length - 1;
                for (; _end < text.Length; _end++)
                {
                    if (text[_end] == '(') _depth++;
                    if (text[_end] == ')' && --_depth == 0) break;
                }
                int _star = text.IndexOf('*', _match.Index);
                Match _alias = Alias.Match(text, Math.Min(_end + 1, text.Length));
                if (_alias.Success) text = text.Substring(0, _star) + _alias.Groups[1].Value + "." + text.Substring(_star);
                _match = StarFrom.Match(text, _star + 2);
            }
            return text;
        }
    }
}
