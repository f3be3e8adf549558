/*
 * Wraps one SQL Server connection, built in the constructor from a named configuration entry, and
 * runs commands, queries, generated insert, update and delete statements, bulk copies and
 * template-driven emails against it. Most calls open and close the shared connection themselves.
 * ExecuteTask instead opens it once, starts a transaction and replays every script queued by the
 * Task flag of the run methods, committing only when no response reports an error. The rules
 * overloads of RunQuery and EmailData fetch their SQL text through a second instance, turn {name}
 * placeholders into @name parameters and then run that text on this instance. Query results are
 * stored in the shared DataSet under each response's token, and errors go either into each
 * DBResponse or into the instance Errors list.
 */
using data.sql.v1.DB;
using global.helper;
using HtmlAgilityPack;
using Newtonsoft.Json;
using SendGrid;
using SendGrid.Helpers.Mail;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web;

namespace data.sql.v1.Core
{
    public class DataSQL
    {
        /// <summary>
        /// Single connection shared by every method. It is created once in the constructor; most
        /// methods close it first if it is open, reopen it and close it again when done.
        /// </summary>
        private SqlConnection _conection;
        /// <summary>
        /// True only when the constructor's test open reached ConnectionState.Open; nothing later
        /// updates it.
        /// </summary>
        private bool _conectionState;
        /// <summary>
        /// Public list handed to every DataActions method called by EvaluateAction, as the first
        /// argument.
        /// </summary>
        public List<DBRequest> _dBRequests = new List<DBRequest>();
        /// <summary>
        /// Instance-level errors from the constructor, ExecuteTask and MasiveSaveData; per-call
        /// errors go into each DBResponse instead.
        /// </summary>
        private List<string> _errors = new List<string>();
        /// <summary>
        /// Every RunQuery fill adds a table named after the response token. The rules overloads
        /// read the stored script back from the other instance's DataSet by that token.
        /// </summary>
        private DataSet _DataSet = new DataSet();
        private string _SQLTransactRules = "";
        /// <summary>
        /// Default column name read from the first row of that lookup to get the script text.
        /// </summary>
        private string _SQLTransactField = "";
        /// <summary>
        /// Set from the connection string builder only after the test open succeeds, so a failed
        /// construction leaves it empty.
        /// </summary>
        private string _databaseName = "";
        private string _serverName = "";
        private string _userName = "";
        /// <summary>
        /// Queue filled by the Task flag of the run methods and consumed in order by ExecuteTask.
        /// </summary>
        private List<TaskScript> _TaskScript = new List<TaskScript>();
        /// <summary>
        /// Replaced by the constructor's argument only when construction succeeds; otherwise it
        /// keeps the DataConfig.Server built from an empty string.
        /// </summary>
        private DataConfig.Server _configServer = new DataConfig.Server("");

        /// <summary>
        /// Builds the connection string, proves it by opening and closing once, and records any
        /// failure in Errors instead of throwing. Callers must therefore check ConectionState or
        /// Errors after construction. The parameter shadows the field of the same name, so the
        /// field is set explicitly at the end.
        /// </summary>
        public DataSQL(DataConfig.Server _configServer)
        {
            //Definir connection string
            string _strConection = "";
            SqlConnectionStringBuilder _builder = new SqlConnectionStringBuilder();

            try
            {
                // The entry named by name_connectionStrings must exist in the configuration; a
                // missing entry raises an exception that ends up in Errors.
                _strConection = System.Configuration.ConfigurationManager.ConnectionStrings[_configServer.name_connectionStrings].ConnectionString;
                _builder = new SqlConnectionStringBuilder(_strConection);
                // Credentials are overridden only when both user and password are non-empty; one
                // alone leaves the configured credentials in place.
                if (_configServer._user.Length != 0 && _configServer._pwd.Length != 0)
                {
                    _builder.UserID = _configServer._user;
                    _builder.Password = _configServer._pwd;
                }
                if (_configServer._machineName.Length != 0)
                {
                    _builder.WorkstationID = _configServer._machineName;
                }
                // Stored as the defaults for the rules overloads of RunQuery and EmailData when
                // those are called without custom values.
                _SQLTransactRules = _configServer._transactRules;
                _SQLTransactField = _configServer._transactField;

                //Normalizando Data Format
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("es-PE");
                // These culture changes apply to the whole calling thread. Every later date and
                // number formatting on that thread uses day/month/year and dot decimals with comma
                // grouping, not only the work in this class.
                System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern = "dd/MM/yyyy";
                System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat.LongDatePattern = "dd/MM/yyyy";
                System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.CurrencyDecimalSeparator = ".";
                System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.CurrencyGroupSeparator = ",";
                System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator = ".";
                System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberGroupSeparator = ",";

                //Iniciando Connection
                _conection = new SqlConnection(_builder.ConnectionString);
                // Open then close is only a connectivity test; later calls reopen the connection
                // as they need it.
                _conection.Open();
                if (_conection.State == ConnectionState.Open)
                {
                    _conectionState = true;
                }
                _conection.Close();
                //Capturar datos
                _databaseName = _builder.InitialCatalog;
                _serverName = _builder.DataSource;
                _userName = _builder.UserID;

                //Asignar config
                this._configServer = _configServer;
            }
            catch (Exception ex)
            {
                // The exception message is kept in Errors and construction completes normally.
                _errors.Add(ex.Message.ToString());
            }
        }

        /// <summary>
        /// One queued unit of work: the SQL text, the request whose items become parameters, and
        /// the command type. Scripts queued by the rules, insert, update, delete and email paths
        /// keep the default Text.
        /// </summary>
        private class TaskScript
        {
            public string _script = "";
            public DBRequest _request = new DBRequest();
            public CommandType _type = CommandType.Text;
        }

        /// <summary>
        /// Replays the queue inside one transaction on a freshly opened connection. Requests of
        /// type 7 go back through EmailData with Task false, so the mail is sent during the replay.
        /// Every other task runs through RunCommand as a non-query, so rowsCount holds affected
        /// rows even for scripts queued by RunQuery. Each response is tagged with the originating
        /// token and request.
        /// </summary>
        public List<DBResponse> ExecuteTask()
        {
            List<DBResponse> _returnTask = new List<DBResponse>();
            int _allErrors = 0;
            try
            {
                // An empty queue returns an empty list without touching the connection.
                if (_TaskScript.Count != 0)
                {
                    // Closing first guarantees that Open does not throw on a connection that is
                    // already open.
                    if (_conection.State == ConnectionState.Open) _conection.Close();
                    _conection.Open();
                    SqlTransaction _transaction = _conection.BeginTransaction();
                    _TaskScript.ForEach(task =>
                    {
                        DBResponse _reponseItem = new DBResponse();
                        // Email tasks use the instance's default rules SQL and field, not any
                        // custom ones given when the task was queued.
                        if (task._request.type == 7) _reponseItem = EmailData(task._request, _SQLTransactRules, _SQLTransactField, false, _transaction);
                        if (task._request.type != 7) _reponseItem = RunCommand(task._script, task._request, _transaction, task._type);
                        _reponseItem.token = task._request.token;
                        _reponseItem.requestOrigin = task._request;
                        _returnTask.Add(_reponseItem);
                        // Errors are summed across tasks. Example: tasks with 0, 1 and 0 errors
                        // give a total of 1, so the whole transaction rolls back, including the
                        // tasks that succeeded.
                        _allErrors += _reponseItem.Errors.Count();
                    });
                    if (_allErrors == 0) _transaction.Commit();
                    if (_allErrors != 0) _transaction.Rollback();
                    _conection.Close();
                }
            }
            catch (Exception ex)
            {
                // On an exception the responses gathered so far are still returned, and the
                // message goes to the instance Errors list rather than into a response.
                if (_conection.State == ConnectionState.Open) _conection.Close();
                string _messageError = ex.Message;
                Errors.Add(_messageError);
            }
            return _returnTask;
        }

        /// <summary>
        /// Passes the action name, CallByType.Method and an argument array (shared request list,
        /// request, item, this instance) to Utils.CallByName over a new DataActions, and returns
        /// what it gives back. Exceptions are rethrown as a plain Exception carrying only the
        /// original message; when the call comes from RunCommand, that message ends up in the
        /// response Errors.
        /// </summary>
        public object EvaluateAction(DBRequest SQLFormRequest, DBRequest.ItemDBRequest SQLFormRequestItem)
        {
            DataActions _dataAction = new DataActions();
            object dataResult = new object();
            try
            {
                dataResult = Utils.CallByName(_dataAction, SQLFormRequestItem.action.name, CallByType.Method, new object[] { _dBRequests, SQLFormRequest, SQLFormRequestItem, this });
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return dataResult;
        }

        /// <summary>
        /// Runs a non-query and returns a DBResponse with rowsCount set to the affected rows. With
        /// Task true it only queues the script and returns an empty response. An empty SQLTransact
        /// skips everything and returns a response with only endTime set. Without a transaction the
        /// method opens and closes the shared connection itself. With a transaction it expects the
        /// caller, as ExecuteTask does, to have opened the connection the transaction belongs to.
        /// </summary>
        public DBResponse RunCommand(string SQLTransact = "", DBRequest SQLFormRequest = null, SqlTransaction SQLTransaction = null, CommandType SQLType = CommandType.Text, bool Task = false)
        {
            //Respuesta
            DBResponse _Response = new DBResponse();
            //Consultar
            SqlCommand _command = new SqlCommand();
            int _rowsAfected = 0;
            if (SQLTransact.Length != 0)
            {
                try
                {
                    if (Task)
                    {
                        //Incluir en tarea
                        TaskScript _taskScript = new TaskScript();
                        _taskScript._script = SQLTransact;
                        _taskScript._request = SQLFormRequest;
                        _taskScript._type = SQLType;
                        _TaskScript.Add(_taskScript);
                        return _Response;
                    }
                    _command = new SqlCommand(SQLTransact, _conection);
                    // Zero means the command has no time limit.
                    _command.CommandTimeout = 0;
                    _command.CommandType = SQLType;
                    if (SQLFormRequest != null)
                    {
                        foreach (DBRequest.ItemDBRequest item in SQLFormRequest.items)
                        {
                            if (item.action != null)
                            {
                                // The action result overwrites the item's value in the caller's
                                // request, so the request is changed after this call.
                                if (item.action.name.Length != 0) item.value = EvaluateAction(SQLFormRequest, item);
                            }
                            if (item.type == "file")
                            {
                                // File items are bound as SqlDbType.Image so their content is sent
                                // as binary, not given an inferred type.
                                _command.Parameters.Add("@" + item.name, SqlDbType.Image).Value = item.value;
                            }
                            else if (item.value == null)
                            {
                                // Null becomes DBNull.Value because a parameter whose value is
                                // null counts as not supplied.
                                _command.Parameters.AddWithValue("@" + item.name, DBNull.Value);
                            }
                            else
                            {
                                _command.Parameters.AddWithValue("@" + item.name, item.value);
                            }
                        }
                    }
                    if (SQLTransaction == null)
                    {
                        if (_conection.State == ConnectionState.Open) _conection.Close();
                        _conection.Open();
                        _rowsAfected = _command.ExecuteNonQuery();
                        _conection.Close();
                    }
                    else
                    {
                        // The caller owns both the transaction and the connection here, so nothing
                        // is opened or closed.
                        _command.Transaction = SQLTransaction;
                        _rowsAfected = _command.ExecuteNonQuery();
                    }
                    _Response.result.rowsCount = _rowsAfected;
                }
                catch (Exception ex)
                {
                    // Failures are returned in the response, not thrown, so callers must inspect
                    // Errors.
                    if (_conection.State == ConnectionState.Open) _conection.Close();
                    _Response.Errors.Add(ex.Message.ToString());
                }
            }
            _Response.endTime = DateTime.Now;
            return _Response;
        }

        /// <summary>
        /// Runs a query, stores its rows in the shared DataSet under the response token and
        /// converts them through TableToJson. With SQLScriptGen true it also returns the
        /// SqlCommandBuilder-generated INSERT, UPDATE and DELETE texts for the select, which
        /// InsertData and UpdateData use. Task true queues the script, an empty SQLTransact returns
        /// an empty response, and any exception is recorded in the response Errors.
        /// </summary>
        public DBResponse RunQuery(string SQLTransact = "", DBRequest SQLFormRequest = null, CommandType SQLType = CommandType.Text, bool SQLScriptGen = false, bool Task = false, SqlTransaction SQLTransaction = null)
        {
            //Respuesta
            DBResponse _Response = new DBResponse();
            //Consultar
            DataTable _Table = new DataTable();
            DataTable _ProcedureparameterTable = new DataTable();
            bool _addtypeQD = false;
            if (SQLTransact.Length != 0)
            {
                try
                {
                    if (Task)
                    {
                        //Incluir en tarea
                        TaskScript _taskScript = new TaskScript();
                        _taskScript._script = SQLTransact;
                        _taskScript._request = SQLFormRequest;
                        _taskScript._type = SQLType;
                        _TaskScript.Add(_taskScript);
                        return _Response;
                    }
                    SqlCommand _command = new SqlCommand(SQLTransact, _conection);
                    _command.CommandTimeout = 0;
                    _command.CommandType = SQLType;
                    if (SQLFormRequest != null)
                    {
                        //Agregar QueryDef
                        if (SQLType == CommandType.StoredProcedure)
                        {
                            // For stored procedures the procedure's parameter list is read first,
                            // so request items the procedure does not declare are left out.
                            _addtypeQD = true;
                            _conection.Open();
                            // The restriction array is catalog, schema and procedure name, so only
                            // the procedure name filters the list.
                            _ProcedureparameterTable = _conection.GetSchema("ProcedureParameters", new[] { null, null, SQLTransact });
                            _conection.Close();
                        }

                        foreach (DBRequest.ItemDBRequest item in SQLFormRequest.items)
                        {
                            // The null is replaced on the item itself, so the caller's request
                            // sees DBNull afterwards.
                            if (item.value == null) item.value = DBNull.Value;
                            if (!_addtypeQD) _command.Parameters.AddWithValue("@" + item.name, item.value);
                            //Solo agregar parametros que estan como entrada en el procedimiento almacenado.
                            if (_addtypeQD)
                            {
                                // Matching is a LIKE '%name%' substring test on PARAMETER_NAME.
                                // Example: an item named id also matches a parameter named
                                // @id_cliente.
                                DataRow[] _rows = _ProcedureparameterTable.Select(string.Format("{0} LIKE '%{1}%'", "PARAMETER_NAME", item.name));
                                if (_rows.Length != 0)
                                {
                                    _command.Parameters.AddWithValue("@" + item.name, item.value);
                                }
                            }
                        }
                    }
                    if (SQLTransaction != null)
                    {
                        _command.Transaction = SQLTransaction;
                    }
                    // Fill opens a closed connection itself and closes it again, so no explicit
                    // Open is needed on this path.
                    SqlDataAdapter _dataAdapter = new SqlDataAdapter(_command);
                    // The builder is created even when no scripts are requested; it only produces
                    // text when the Get*Command calls below run.
                    SqlCommandBuilder _commandBuilder = new SqlCommandBuilder(_dataAdapter);
                    // Tables accumulate in _DataSet across calls, one per response token.
                    _dataAdapter.Fill(_DataSet, _Response.token);
                    _Table = _DataSet.Tables[_Response.token];
                    _Response.TableToJson(_Table);
                    if (SQLScriptGen)
                    {
                        _Response.SQLScriptInsert = _commandBuilder.GetInsertCommand().CommandText;
                        _Response.SQLScriptUpdate = _commandBuilder.GetUpdateCommand().CommandText;
                        _Response.SQLScriptDelete = _commandBuilder.GetDeleteCommand().CommandText;
                    }
                }
                catch (Exception ex)
                {
                    _Response.Errors.Add(ex.Message);
                }
            }
            _Response.endTime = DateTime.Now;
            return _Response;
        }

        /// <summary>
        /// Looks up a stored script with the rules SQL and runs it as a query (_type 1) or as a
        /// command (_type 2), or queues it when Task is true. Any other _type returns an empty
        /// response. For queries, the sortdatafield, sortorder, pagesize and pagenum items can add
        /// server-side filtering and paging, and rowsCount then reports the filtered total instead
        /// of the page size.
        /// </summary>
        public DBResponse RunQuery(DBRequest SQLFormRequest = null, string SQLTransactRules = "", string SQLTransactField = "", int _type = 1, bool Task = false, SqlTransaction SQLTransaction = null)
        {
            DBResponse _Response = new DBResponse();
            DBResponse _getResponseQuery = new DBResponse();
            string _programDB = "";
            string sortdatafield = "";
            string sortorder = "";
            string _declaredVariables = "";
            string pagesize = "0";
            string pagenum = "0";
            bool _filtering = false;
            string _initSQL_Paginable = "";
            string _initSQL_FindRows = "";
            int _totalRows = 0;
            bool _paginationLocked = false;

            //USAR REGLAS SI NO SE ENVIA CUSTOM
            if (SQLTransactRules.Length == 0) SQLTransactRules = _SQLTransactRules;
            if (SQLTransactField.Length == 0) SQLTransactField = _SQLTransactField;

            //REMPLAZAR VARIABLES
            foreach (DBRequest.ItemDBRequest item in SQLFormRequest.items)
            {
                // Quoted placeholders are replaced first. Example: with item id, '{id}' becomes
                // @id; the reverse order would leave '@id', which is a string literal.
                SQLTransactRules = SQLTransactRules.Replace("'{" + item.name + "}'", "@" + item.name);
                SQLTransactRules = SQLTransactRules.Replace("{" + item.name + "}", "@" + item.name);
            }

            //REGLAS
            DataSQL _dataRules = new DataSQL(new DataConfig.Server(""));
            //DESCUBRIR FORMATO DE PROGRAMACION
            _getResponseQuery = _dataRules.RunQuery(SQLTransact: SQLTransactRules, SQLFormRequest: SQLFormRequest, SQLType: CommandType.Text);
            if (_getResponseQuery.result.rowsCount != 0)
            {
                _programDB = _dataRules._DataSet.Tables[_getResponseQuery.token].Rows[0][SQLTransactField].ToString();
                //ACTIVAR CODIGO JSON EN SQL
                _programDB = "/*" + JsonConvert.SerializeObject(SQLFormRequest.items).Replace("*", "\\u002a") + "*/" + "\n"
                    + "--Usuario>> " + SQLFormRequest.UserNameSession + "\n" + "\n"
                    + _programDB;
                //REMPLAZAR VARIABLES
                foreach (DBRequest.ItemDBRequest item in SQLFormRequest.items)
                {
                    _programDB = _programDB.Replace("'{" + item.name + "}'", "@" + item.name);
                    _programDB = _programDB.Replace("{" + item.name + "}", "@" + item.name);
                    //---PAGINACION CLIENTE SERVER
                    if (item.name == "sortdatafield") sortdatafield = item.value.ToString();
                    if (item.name == "sortorder") sortorder = item.value.ToString();
                    // Only a pagesize item turns paging on; a lockPaginable item, whatever its
                    // value, turns it off again.
                    if (item.name == "pagesize") { _filtering = true; pagesize = item.value.ToString(); }
                    if (item.name == "pagenum") pagenum = item.value.ToString();
                    //---PAGINACION CLIENTE SERVER
                    if (item.name == "lockPaginable") _paginationLocked = true;
                }
                //PERMITIR EL FILTRADO?
                if (_type == 1) //CONSULTA
                {
                    //---PAGINACION CLIENTE SERVER
                    if (_filtering && !_paginationLocked)
                    {
                        //DESCUBRIR TOTAL DE REGISTROS
                        if (sortdatafield == "")
                        {
                            // With no sort column given, a top 0 wrapper returns just the column
                            // names, and the first of them becomes the sort column.
                            _initSQL_FindRows = "select top 0 * from (\n" + _programDB + "\n) as TableDefCol";
                            _getResponseQuery = RunQuery(SQLTransact: _initSQL_FindRows, SQLFormRequest: SQLFormRequest, SQLType: CommandType.Text, SQLTransaction: SQLTransaction);
                            if (_getResponseQuery.result.colsName.Count != 0)
                            {
                                sortdatafield = _getResponseQuery.result.colsName[0];
                            }
                        }
                        // The count covers the filtered but unpaged rows, so the client gets the
                        // size of the whole result.
                        _initSQL_Paginable = "select count(0) as TotalRows from (\n" + GetFilteringScript(_programDB, SQLFormRequest.filters) + "\n) as TableTotalRows";
                        _getResponseQuery = RunQuery(SQLTransact: _initSQL_Paginable, SQLFormRequest: SQLFormRequest, SQLType: CommandType.Text, SQLTransaction: SQLTransaction);
                        if (_getResponseQuery.result.rowsCount != 0)
                        {
                            // Read from the converted rows of the response rather than from the
                            // DataTable.
                            _totalRows = Convert.ToInt32(_getResponseQuery.result.rows[0]["TotalRows"].ToString());
                        }

                        //OBTENER CONSULTA DEL DB FORMATO
                        if (sortdatafield == "") sortdatafield = "1";
                        // Defaults apply only when neither the request nor the column probe
                        // supplied a value.
                        if (sortorder == "") sortorder = "asc";

                        //FILTRAR CONSULTA
                        _programDB = GetFilteringScript(_programDB, SQLFormRequest.filters);
                        // Filtering is applied before paging, so page numbers count filtered rows.
                        _programDB = GetPaginationScript(_programDB, sortdatafield, sortorder, pagesize, pagenum);
                    }
                    else
                    {
                        // Called without filters, GetFilteringScript returns the script unchanged.
                        _programDB = GetFilteringScript(_programDB);
                    }

                    // Probing, counting and the final query all run on this instance, inside
                    // SQLTransaction when one is given.
                    if (!Task) _Response = RunQuery(SQLTransact: _programDB, SQLFormRequest: SQLFormRequest, SQLType: CommandType.Text, SQLTransaction: SQLTransaction);
                    if (Task)
                    {
                        //Incluir en tarea
                        TaskScript _taskScript = new TaskScript();
                        // Queued with the default Text type; ExecuteTask will run it through
                        // RunCommand.
                        _taskScript._script = _programDB;
                        _taskScript._request = SQLFormRequest;
                        _TaskScript.Add(_taskScript);
                    }
                    //---PAGINACION CLIENTE SERVER
                    //SUPPLANT COUNT(0) ROW TOTALS
                    if (_totalRows != 0) _Response.result.rowsCount = _totalRows;
                }
                // Commands go to RunCommand, so rowsCount holds the affected rows.
                if (_type == 2) //INSERTAR - ACTUALIZAR - ELIMINAR
                {
                    if (!Task) _Response = RunCommand(SQLTransact: _programDB, SQLFormRequest: SQLFormRequest, SQLTransaction: SQLTransaction);
                    if (Task)
                    {
                        //Incluir en tarea
                        TaskScript _taskScript = new TaskScript();
                        _taskScript._script = _programDB;
                        _taskScript._request = SQLFormRequest;
                        _TaskScript.Add(_taskScript);
                    }
                }
            }
            else
            {
                // A rules lookup that returns no rows ends here with this error, and nothing else
                // runs.
                _Response.Errors.Add("No existe el query en la base de datos.");
            }
            return _Response;
        }

        public DBResponse RunQuery(DBRequest SQLFormRequest = null)
        {
            DBResponse _Response = new DBResponse();
            //Tabla
            object _tableDB = SQLFormRequest.search_item_value("table", SQLFormRequest.items);
            //Condition
            object _condition = SQLFormRequest.search_item_value("condition", SQLFormRequest.items);
            //Condiciones obligarotia
            if (_tableDB == null || _condition == null)
            {
                _Response.Errors.Add("Falta definir la variable [table] o [condition].");
            }
            else
            {
                if (_tableDB.ToString().Length == 0 || _condition.ToString().Length == 0)
                {
                    _Response.Errors.Add("Las variables [table] o [condition] deben tener un valor.");
                }
                else
                {
                    _Response = RunQuery(SQLTransact: string.Format("SELECT * FROM {0} WHERE {1}", GetQuotedTable(_tableDB.ToString()), _condition));
                }
            }
            return _Response;
        }

        public DBResponse InsertData(DBRequest SQLFormRequest = null, bool Task = false)
        {
            DBResponse _Response = new DBResponse();
            DBResponse _getSchemaDef = new DBResponse();
            string _getTable = "";
            List<string> _getColsEntity = new List<string>();
            int _countItemUpdate = 0;
            string _sqlCommand = "";
            //Validar si esta definida la tabla y al menos un item.
            if (SQLFormRequest.table.Length != 0 && SQLFormRequest.items.Count != 0)
            {
                //A. Obtener la entidad del logico desde BD fisica.
                //Query temporal: La consulta no trae datos algunos.
                foreach (DBRequest.ItemDBRequest _item in SQLFormRequest.items)
                {
                    _getColsEntity.Add(GetQuotedColumn(_item.name));
                }
                // Example: items NOMBRE and EDAD on dbo.CLIENTE give select top 0 [NOMBRE],[EDAD]
                // from [dbo].[CLIENTE], which returns columns but no rows.
                _getTable = "select top 0 " + string.Join(",", _getColsEntity) + " from " + GetQuotedTable(SQLFormRequest.table);
                _getSchemaDef = RunQuery(SQLTransact: _getTable, SQLFormRequest: null, SQLType: CommandType.Text, SQLScriptGen: true);
                if (_getSchemaDef.Errors.LongCount() == 0) //b. generar SQL INSERT TABLE
                {
                    // Only the INSERT text is used here; no request items were bound for the
                    // schema query.
                    _sqlCommand = _getSchemaDef.SQLScriptInsert;
                    //Ajustar parametros
                    foreach (DBRequest.ItemDBRequest _item in SQLFormRequest.items)
                    {
                        //hack: modificar parametros si son iguales o repetidos dentro del SQL
                        if (_sqlCommand.ToUpper().Contains(String.Format("[{0}]", _item.name.ToUpper())))
                        {
                            // Each item whose bracketed name appears in the statement, compared
                            // without regard to case, is renamed p1, p2, and so on in item order.
                            // This lines the items up with the builder's positional parameters
                            // only while items and generated columns share the same order. The
                            // renaming changes the caller's request.
                            _countItemUpdate++;
                            _item.name = String.Format("p{0}", _countItemUpdate);
                        }
                    }
                    //C. Ejecutar Comando
                    if (!Task) _Response = RunCommand(SQLTransact: _sqlCommand, SQLFormRequest: SQLFormRequest);
                    if (Task)
                    {
                        //Incluir en tarea
                        TaskScript _taskScript = new TaskScript();
                        _taskScript._script = _sqlCommand;
                        _taskScript._request = SQLFormRequest;
                        _TaskScript.Add(_taskScript);
                    }
                }
                else
                {
                    // The schema step's error list is returned as it is.
                    _Response.Errors = _getSchemaDef.Errors;
                }
            }
            else
            {
                _Response.Errors.Add("La peticion no tiene tabla o items para procesar.");
            }
            return _Response;
        }

        /// <summary>
        /// Works like InsertData but uses the builder's UPDATE text: the SET part is kept and the
        /// generated WHERE is replaced with the request condition. Requires a table, at least one
        /// item and a non-empty condition. The schema query binds the items as parameters under
        /// their original names, before any renaming.
        /// </summary>
        public DBResponse UpdateData(DBRequest SQLFormRequest = null, bool Task = false)
        {
            DBResponse _Response = new DBResponse();
            DBResponse _getSchemaDef = new DBResponse();
            string _getTable = "";
            List<string> _getColsEntity = new List<string>();
            int _countItemUpdate = 0;
            string _sqlCommand = "";
            int _whereStart = 0;
            string _onlySet = "";
            //Validar si esta definida la tabla y al menos un item.
            if (SQLFormRequest.table.Length != 0 && SQLFormRequest.items.Count != 0 && SQLFormRequest.condition.Length != 0)
            {
                //A. Obtener la entidad del logico desde BD fisica.
                //Query temporal: La consulta no trae datos algunos.
                foreach (DBRequest.ItemDBRequest _item in SQLFormRequest.items)
                {
                    _getColsEntity.Add(GetQuotedColumn(_item.name));
                }
                _getTable = "select top 0 " + string.Join(",", _getColsEntity) + " from " + GetQuotedTable(SQLFormRequest.table) + " where " + SQLFormRequest.condition;
                _getSchemaDef = RunQuery(SQLTransact: _getTable, SQLFormRequest: SQLFormRequest, SQLType: CommandType.Text, SQLScriptGen: true);
                if (_getSchemaDef.Errors.LongCount() == 0) //b. generar SQL UPDATE TABLE
                {
                    _sqlCommand = _getSchemaDef.SQLScriptUpdate;
                    //SE VOLVIO NECESARIO HACER ULTIMO ARREGLO: LA CONDITION NO SE CONSTRUYE BIEN CUANDO NO ES UN PARAMETRO
                    _whereStart = _sqlCommand.IndexOf("WHERE");
                    _onlySet = _sqlCommand.Substring(0, _whereStart);
                    _sqlCommand = _onlySet + " WHERE " + SQLFormRequest.condition;
                    //Ajustar parametros
                    foreach (DBRequest.ItemDBRequest _item in SQLFormRequest.items)
                    {
                        //hack: modificar parametros si son iguales o repetidos dentro del SQL
                        if (_onlySet.ToUpper().Contains(String.Format("[{0}]", _item.name.ToUpper())))
                        {
                            // Only the SET part is searched, so items named only in the condition
                            // keep their names.
                            _countItemUpdate++;
                            _item.name = String.Format("p{0}", _countItemUpdate);
                        }
                    }
                    //C. Ejecutar Comando
                    if (!Task) _Response = RunCommand(SQLTransact: _sqlCommand, SQLFormRequest: SQLFormRequest);
                    if (Task)
                    {
                        //Incluir en tarea
                        TaskScript _taskScript = new TaskScript();
                        _taskScript._script = _sqlCommand;
                        _taskScript._request = SQLFormRequest;
                        _TaskScript.Add(_taskScript);
                    }
                }
                else
                {
                    // The schema step's error list is returned as it is.
                    _Response.Errors = _getSchemaDef.Errors;
                }
            }
            else
            {
                _Response.Errors.Add("La peticion no tiene tabla o items para procesar.");
            }
            return _Response;
        }

        public DBResponse DeleteData(DBRequest SQLFormRequest = null, bool Task = false)
        {
            DBResponse _Response = new DBResponse();
            DBResponse _getSchemaDef = new DBResponse();
            List<string> _getColsEntity = new List<string>();
            string _sqlCommand = "";
            //Validar si esta definida la tabla y la condicion.
            if (SQLFormRequest.table.Length != 0 && SQLFormRequest.condition.Length != 0)
            {
                //A. GENERANDO SCRIPT DELETE
                _sqlCommand = "DELETE FROM " + GetQuotedTable(SQLFormRequest.table) + " WHERE " + SQLFormRequest.condition;
                //C. Ejecutar Comando
                if (!Task) _Response = RunCommand(SQLTransact: _sqlCommand, SQLFormRequest: SQLFormRequest);
                if (Task)
                {
                    //Incluir en tarea
                    TaskScript _taskScript = new TaskScript();
                    _taskScript._script = _sqlCommand;
                    _taskScript._request = SQLFormRequest;
                    _TaskScript.Add(_taskScript);
                }
            }
            else
            {
                _Response.Errors.Add("La peticion no tiene tabla o items para procesar.");
            }
            return _Response;
        }

        /// <summary>
        /// Fetches a stored script through the rules SQL and a mail template from W_FORMATOS, runs
        /// the script, fills the template with its rows and sends the mail by SMTP or SendGrid. The
        /// returned response is the data query's, so its rows and any send error come back
        /// together. With Task true only the script is queued, and an empty response is returned.
        /// Both lookups run on a separate instance, as in the rules RunQuery.
        /// </summary>
        public DBResponse EmailData(DBRequest SQLFormRequest = null, string SQLTransactRules = "", string SQLTransactField = "", bool Task = false, SqlTransaction SQLTransaction = null)
        {
            DBResponse _Response = new DBResponse();
            DBResponse _getResponseQuery = new DBResponse();
            DBResponse _getFormat = new DBResponse();
            DBResponse _getDataResult = new DBResponse();
            string _programDB = "";
            //USAR REGLAS SI NO SE ENVIA CUSTOM
            if (SQLTransactRules.Length == 0) SQLTransactRules = _SQLTransactRules;
            if (SQLTransactField.Length == 0) SQLTransactField = _SQLTransactField;

            //REMPLAZAR VARIABLES
            foreach (DBRequest.ItemDBRequest item in SQLFormRequest.items)
            {
                SQLTransactRules = SQLTransactRules.Replace("'{" + item.name + "}'", "@" + item.name);
                SQLTransactRules = SQLTransactRules.Replace("{" + item.name + "}", "@" + item.name);
            }

            //REGLAS
            DataSQL _dataRules = new DataSQL(new DataConfig.Server(""));
            //DESCUBRIR FORMATO DE PROGRAMACION
            _getResponseQuery = _dataRules.RunQuery(SQLTransact: SQLTransactRules, SQLFormRequest: SQLFormRequest, SQLType: CommandType.Text);
            //OBTENER FORMATO
            _getFormat = _dataRules.RunQuery(SQLTransact: "select * from W_FORMATOS where CODIGO=@codigo_formato", SQLFormRequest: SQLFormRequest, SQLType: CommandType.Text);
            string titleFormat, bodyFormat;

            // Both the script and the format must exist; otherwise no query runs and an error is
            // returned.
            if (_getResponseQuery.result.rowsCount != 0 && _getFormat.result.rowsCount != 0)
            {
                _programDB = _dataRules._DataSet.Tables[_getResponseQuery.token].Rows[0][SQLTransactField].ToString();
                //REMPLAZAR VARIABLES
                foreach (DBRequest.ItemDBRequest item in SQLFormRequest.items)
                {
                    _programDB = _programDB.Replace("'{" + item.name + "}'", "@" + item.name);
                    _programDB = _programDB.Replace("{" + item.name + "}", "@" + item.name);
                }
                // Without filters this returns the script unchanged.
                _programDB = GetFilteringScript(_programDB);
                //EJECUTAR PROCESO
                if (!Task)
                {
                    _getDataResult = RunQuery(SQLTransact: _programDB, SQLFormRequest: SQLFormRequest, SQLType: CommandType.Text, SQLTransaction: SQLTransaction);
                    if (_getDataResult.result.rowsCount != 0)
                    {
                        // DESCRIPCION becomes the subject and CONTENIDO the HTML body.
                        titleFormat = _getFormat.result.rows[0]["DESCRIPCION"].ToString();
                        bodyFormat = _getFormat.result.rows[0]["CONTENIDO"].ToString();
                        //OBTENER
                        var _paramEmail = SQLFormRequest.search_item_value("email", SQLFormRequest.items);
                        var _paramEmailCC = SQLFormRequest.search_item_value("cc", SQLFormRequest.items);
                        var _paramEmailAttachment = SQLFormRequest.search_item_value("attachment", SQLFormRequest.items);
                        var _paramEmailTableDetail = SQLFormRequest.search_item_value("tableDetail", SQLFormRequest.items);
                        //--Reemplazar en HTML template de email cabecera y primera fila
                        Dictionary<string, object> _getRowEmailData = _getDataResult.result.rows[0];
                        // Only the first data row fills {{Key}} placeholders. Example: a row whose
                        // TOTAL is 150.00 turns {{TOTAL}} in the subject and body into 150.00.
                        foreach (var item in _getRowEmailData)
                        {
                            bodyFormat = bodyFormat.Replace("{{" + item.Key.ToString() + "}}", item.Value.ToString());
                            titleFormat = titleFormat.Replace("{{" + item.Key.ToString() + "}}", item.Value.ToString());
                        }
                        //--Reemplazar en HTML template tabla detalle
                        HtmlDocument _body = new HtmlDocument();
                        _body.LoadHtml(bodyFormat);
                        // The detail step runs only when the body has a table and a tableDetail
                        // item names that table's id.
                        if (_body.DocumentNode.Descendants("table").Any() && _paramEmailTableDetail != null)
                        {
                            var _table = _body.DocumentNode.SelectSingleNode("//table[@id='" + _paramEmailTableDetail + "']");
                            if (_table != null)
                            {
                                //Remover destalles
                                if (_table.Descendants("tbody").Any())
                                {
                                    var _tableTBODY = _table.Descendants("tbody").First();
                                    if (_tableTBODY != null)
                                    {
                                        var _rows = _tableTBODY.SelectNodes("tr");
                                        // The first tbody row is the sample; its cells are cloned
                                        // once for every data row.
                                        var _colsSample = _rows[0].SelectNodes("td");
                                        var _countRowsAdded = 0;
                                        if (_colsSample != null)
                                        {
                                            // RemoveAll strips the first row's children and
                                            // attributes, leaving an empty tr in front of the
                                            // generated rows.
                                            _body.DocumentNode.SelectSingleNode(String.Format("//table[@id='{0}']/tbody/tr", _paramEmailTableDetail)).RemoveAll();
                                            //Agregar detalles
                                            foreach (Dictionary<string, object> _queryData in _getDataResult.result.rows)
                                            {
                                                _countRowsAdded++;
                                                // Rows get the ids fila-1, fila-2, and so on, so
                                                // each cloned cell can be appended by XPath to the
                                                // row just created. Example: three data rows produce
                                                // fila-1 to fila-3.
                                                var _rowKey = String.Format("fila-{0}", _countRowsAdded);
                                                var _rowElement = _body.CreateElement("tr");
                                                _rowElement.Attributes.Add("id", _rowKey);
                                                _body.DocumentNode.SelectSingleNode(String.Format("//table[@id='{0}']/tbody", _paramEmailTableDetail)).AppendChild(_rowElement);
                                                //Buscar cols y rellenar datos
                                                foreach (var column in _colsSample)
                                                {
                                                    string _newInnerHTML = column.InnerHtml;
                                                    foreach (KeyValuePair<string, object> item in _queryData)
                                                    {
                                                        // Detail cells use single braces: {ITEM} in a sample
                                                        // cell becomes that row's ITEM value, and
                                                        // placeholders with no matching column stay as
                                                        // written.
                                                        _newInnerHTML = _newInnerHTML.Replace("{" + item.Key + "}", item.Value.ToString());
                                                    }
                                                    var _newCol = column.Clone();
                                                    _newCol.InnerHtml = _newInnerHTML;
                                                    _body.DocumentNode.SelectSingleNode(String.Format("//table[@id='{1}']/tbody/tr[@id='{0}']", _rowKey, _paramEmailTableDetail)).AppendChild(_newCol);
                                                }

                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // HtmlDecode turns entities back into characters in the final HTML,
                        // including entities produced while the document was serialized.
                        bodyFormat = HttpUtility.HtmlDecode(_body.DocumentNode.OuterHtml);

                        //ESTABLECER PROTOCOLO DE TRABAJO SENDGRID
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                        //PROCESANDO
                        try
                        {
                            //LEER VARIABLES DE CONFIG
                            var sServerSMTP = System.Configuration.ConfigurationManager.AppSettings["serversmtp"];
                            var sUserSMTP = System.Configuration.ConfigurationManager.AppSettings["usersmtp"];
                            var sPassWordSMTP = System.Configuration.ConfigurationManager.AppSettings["pwdsmptp"];
                            var sSenderSMTP = System.Configuration.ConfigurationManager.AppSettings["sendersmtp"];
                            // A missing useSengrid setting converts to false and selects SMTP.
                            var useSengrid = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["useSengrid"]);
                            var apiSengrid = System.Configuration.ConfigurationManager.AppSettings["apiSengrid"];

                            //SECPARADOR DE MENSAJES MULTIPLE:
                            char[] splitters = { ',', ';', '|', ':' };
                            if (!useSengrid)
                            {
                                // SMTP uses port 25 with SSL on and the configured account; the
                                // From address is the account user, with sendersmtp as the display
                                // name.
                                using (System.Net.Mail.SmtpClient _smtpClient = new System.Net.Mail.SmtpClient(sServerSMTP, 25))
                                {
                                    //VALIDAR CONECCION
                                    _smtpClient.EnableSsl = true;
                                    _smtpClient.UseDefaultCredentials = false;
                                    _smtpClient.Credentials = new NetworkCredential(sUserSMTP, sPassWordSMTP);
                                    //CREAR CORREO
                                    using (System.Net.Mail.MailMessage _smtpMsg = new System.Net.Mail.MailMessage())
                                    {
                                        //TITULO
                                        _smtpMsg.From = new System.Net.Mail.MailAddress(sUserSMTP, sSenderSMTP);
                                        //TO
                                        if (_paramEmail != null)
                                        {
                                            string[] _paramEmails = _paramEmail.ToString().Split(splitters);
                                            foreach (string Email in _paramEmails)
                                            {
                                                if (Email.Length != 0) _smtpMsg.To.Add(new System.Net.Mail.MailAddress(Email));
                                            }
                                        }
                                        //CC
                                        if (_paramEmailCC != null)
                                        {
                                            string[] _paramEmailsCC = _paramEmailCC.ToString().Split(splitters);
                                            foreach (string EmailCC in _paramEmailsCC)
                                            {
                                                if (EmailCC.Length != 0) _smtpMsg.CC.Add(new System.Net.Mail.MailAddress(EmailCC));
                                            }
                                        }
                                        //ADJUNTOS
                                        if (_paramEmailAttachment != null)
                                        {
                                            string[] _paramEmailsAttachemnt = _paramEmailAttachment.ToString().Split(splitters);
                                            foreach (string Attachment in _paramEmailsAttachemnt)
                                            {
                                                // Each attachment piece is fetched through
                                                // DataUtils.DownloadFile and attached from its
                                                // stream under its stored file name.
                                                var _file = DataUtils.DownloadFile(Attachment, "SRVSQL_FILE", "dbo.W_ARCHIVO");
                                                _smtpMsg.Attachments.Add(new System.Net.Mail.Attachment(_file.GetStream(), _file.nameFile));
                                            }
                                        }
                                        _smtpMsg.Subject = titleFormat; //asunto
                                        _smtpMsg.Body = bodyFormat; //cuerpo del texto
                                        _smtpMsg.IsBodyHtml = true; //si va con formato HTML.
                                        //VALIDAR PUNTO DE SEGURIDAD
                                        System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(
                                            delegate (object s, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                                            {
                                                // The callback is process-wide and accepts a server
                                                // certificate only when validation found no policy
                                                // errors.
                                                return sslPolicyErrors == SslPolicyErrors.None;
                                            }
                                        );
                                        //ENVIAR
                                        _smtpClient.Send(_smtpMsg);
                                    }
                                }
                            }
                            else
                            {
                                //USAR PROVEEDOR SENGRID
                                var _sendGridClient = new SendGridClient(apiSengrid);
                                var _sendGridMessage = new SendGridMessage()
                                {
                                    From = new EmailAddress(sUserSMTP, sSenderSMTP),
                                    Subject = titleFormat
                                };
                                _sendGridMessage.AddContent(MimeType.Html, bodyFormat);
                                //TO
                                if (_paramEmail != null)
                                {
                                    string[] _paramEmails = _paramEmail.ToString().Split(splitters);
                                    foreach (string Email in _paramEmails)
                                    {
                                        if (Email.Length != 0) _sendGridMessage.AddTo(new SendGrid.Helpers.Mail.EmailAddress(Email));
                                    }
                                }
                                //CC
                                if (_paramEmailCC != null)
                                {
                                    string[] _paramEmailsCC = _paramEmailCC.ToString().Split(splitters);
                                    foreach (string EmailCC in _paramEmailsCC)
                                    {
                                        if (EmailCC.Length != 0) _sendGridMessage.AddCc(new SendGrid.Helpers.Mail.EmailAddress(EmailCC));
                                    }
                                }
                                //ADJUNTOS
                                if (_paramEmailAttachment != null)
                                {
                                    string[] _paramEmailsAttachment = _paramEmailAttachment.ToString().Split(splitters);
                                    var _attachments = new List<SendGrid.Helpers.Mail.Attachment>();
                                    foreach (string Attachment in _paramEmailsAttachment)
                                    {
                                        var _file = DataUtils.DownloadFile(Attachment, "SRVSQL_FILE", "dbo.W_ARCHIVO");
                                        _attachments.Add(new SendGrid.Helpers.Mail.Attachment()
                                        {
                                            Content = Convert.ToBase64String(_file.content),
                                            Filename = _file.nameFile,
                                            Disposition = "attachment"
                                        });
                                    }
                                    _sendGridMessage.Attachments = _attachments;
                                }
                                //ENVIAR
                                var _response = _sendGridClient.SendEmailAsync(_sendGridMessage).Result;
                                // The asynchronous send is waited on through Result. A non-success
                                // status throws the response body text, which the catch below
                                // records.
                                if (!_response.IsSuccessStatusCode)
                                {
                                    //ENVIAR ERROR
                                    string _responseContent = _response.Body.ReadAsStringAsync().Result;
                                    throw new Exception(_responseContent);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Send failures are recorded in the data response rather than thrown.
                            _getDataResult.Errors.Add(ex.Message);
                        }
                    }
                    else
                    {
                        _getDataResult.Errors.Add("El query asociado no tiene registros para enviar.");
                    }
                }
                // Only the data script is queued. ExecuteTask reruns EmailData when the request's
                // type is 7, and the mail is sent at that point.
                if (Task)
                {
                    //Incluir en tarea
                    TaskScript _taskScript = new TaskScript();
                    _taskScript._script = _programDB;
                    _taskScript._request = SQLFormRequest;
                    _TaskScript.Add(_taskScript);
                }
            }
            else
            {
                _getDataResult.Errors.Add("No existe el query o formato en la base de datos.");
            }
            return _getDataResult;
        }

        /// <summary>
        /// Wraps a script in ROW_NUMBER paging, with pagenum counted from zero and -1 treated as 0.
        /// Example: pagesize 10 and pagenum 2 give PagNum 3, Start 21 and End 30, so rows 21 to 30
        /// come back. The result also carries the extra _rowNum column.
        /// </summary>
        public string GetPaginationScript(string SQLScriptTransact, string SQLColToOrder = "", string SQLColMethodOrder = "asc", string SQLPageSize = "1", string SQLPageNum = "0")
        {
            if (SQLPageNum == "-1") SQLPageNum = "0";

            //REALIZANDO CALCULOS
            int PagSize = Convert.ToInt32(SQLPageSize);
            int PagNum = (Convert.ToInt32(SQLPageNum) + 1);
            int Start = (PagSize * PagNum) - (PagSize - 1);
            int End = (PagSize * PagNum);

            //GENERANDO PAGINABLE TO TSQL MSSQLSERVER
            //CTE AND ORDER BY cautious: https://stackoverflow.com/a/6120742
            string _SQLScriptTransact = "SELECT * FROM( SELECT ROW_NUMBER() OVER (ORDER BY {{order_columns_method}}) AS _rowNum, *"
                + "  from (\n {{script}} \n) as PagA) PagB where _rowNum BETWEEN {{rowsstart}} AND {{rowsend}}";

            //CONTRUIR COLUMNAS ORDEN Y METODO ORDEN
            string[] _names_cols = SQLColToOrder.Split(new char[] { ',' });
            // Sort directions are matched to columns by position, and each is asc unless it reads
            // desc, ignoring case and spaces. Example: columns A,B with asc,DESC give [A] asc,[B]
            // desc.
            string[] _method_cols = SQLColMethodOrder.Split(new char[] { ',' });
            int indexCol = 0;
            string _order_columns_method = "";
            foreach (string item in _names_cols)
            {
                if (_order_columns_method.Length != 0) _order_columns_method += ",";
                _order_columns_method += GetQuotedColumn(item) + " " + (_method_cols[indexCol].Trim().ToLower() == "desc" ? "desc" : "asc");
                indexCol++;
            }

            //REEMPLAZAR VARIABLES
            _SQLScriptTransact = _SQLScriptTransact.Replace("{{order_columns_method}}", _order_columns_method);
            _SQLScriptTransact = _SQLScriptTransact.Replace("{{script}}", SQLScriptTransact);
            _SQLScriptTransact = _SQLScriptTransact.Replace("{{rowsstart}}", Start.ToString());
            _SQLScriptTransact = _SQLScriptTransact.Replace("{{rowsend}}", End.ToString());
            return _SQLScriptTransact;
        }

        /// <summary>
        /// Wraps the script in a select with one LIKE '%value%' test per filter, joined by AND,
        /// with single quotes in values doubled. A null or empty filter list returns the script
        /// unchanged. Example: filters NOMBRE=ab and CIUDAD=L'x give WHERE [NOMBRE] like '%ab%' AND
        /// [CIUDAD] like '%L''x%'.
        /// </summary>
        public string GetFilteringScript(string SQLScriptTransact, List<DBRequest.ItemDBFilter> SQLScriptFilters = null)
        {
            string _defineSQLFilter = "SELECT * FROM (\n" + SQLScriptTransact + "\n) as PagFilter";
            string _defineFilter = "";
            string _finalSQLScript = "";
            if (SQLScriptFilters != null)
            {
                foreach (DBRequest.ItemDBFilter filter in SQLScriptFilters)
                {
                    if (_defineFilter.Length != 0) _defineFilter += " AND ";
                    _defineFilter += GetQuotedColumn(filter.name?.ToString() ?? "") + " like '%" + (filter.value?.ToString() ?? "").Replace("'", "''") + "%'";
                }
                if (SQLScriptFilters.Count != 0) //Si existe filtration.
                {
                    _finalSQLScript = _defineSQLFilter + " WHERE " + _defineFilter;
                }
                else
                {
                    _finalSQLScript = SQLScriptTransact;
                }
            }
            else
            {
                _finalSQLScript = SQLScriptTransact;
            }
            return _finalSQLScript;
        }

        //[esquema].[tabla] de un nombre como dbo.TABLA o [dbo].[TABLA]
        public static string GetQuotedTable(string SQLTable)
        {
            // Brackets are stripped before each dot starts a new part, so [dbo].[TABLA] comes back
            // unchanged, and a dot inside a name also splits it.
            return "[" + SQLTable.Replace("[", "").Replace("]", "").Replace(".", "].[") + "]";
        }

        //[columna] con sus ] duplicados
        public static string GetQuotedColumn(string SQLColumn)
        {
            // Example: a]b becomes [a]]b].
            return "[" + SQLColumn.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Turns a list of row dictionaries into a DataTable and bulk copies it with name-based
        /// column mapping. Columns come from the first row's keys, typed by ColumnsType when listed
        /// there and as string otherwise. The list therefore needs at least one row, and later rows
        /// may only use those keys; keys missing from a row stay DBNull.
        /// </summary>
        public string MasiveSaveData(string NameOfTable, List<Dictionary<string, object>> DataToSave, Dictionary<string, Type> ColumnsType = null)
        {
            DataTable _tableTemp = new DataTable();
            foreach (var _columnName in DataToSave[0].Keys)
            {
                Type _typeCol = typeof(string);
                if (ColumnsType != null)
                {
                    if (ColumnsType.Keys.Contains(_columnName))
                    {
                        _typeCol = ColumnsType[_columnName];
                    }
                }
                _tableTemp.Columns.Add(_columnName, _typeCol);
            }
            foreach (var _rowData in DataToSave)
            {
                DataRow _rowTemp = _tableTemp.NewRow();
                foreach (var _cell in _rowData)
                {
                    _rowTemp[_cell.Key] = _cell.Value;
                }
                _tableTemp.Rows.Add(_rowTemp);
            }
            return MasiveSaveData(NameOfTable, _tableTemp, true);
        }

        /// <summary>
        /// Bulk copies a DataTable into NameOfTable with no timeout and returns OK or the error
        /// message, which is also added to Errors. Without SetMappingWithTable, columns map by
        /// ordinal position; with it, each column maps to the destination column of the same name.
        /// The shared connection is opened here and closed at the end.
        /// </summary>
        public string MasiveSaveData(string NameOfTable, DataTable TableToSave, bool SetMappingWithTable = false)
        {
            string Result = "";
            _conection.Open();
            using (SqlBulkCopy _sqlbc = new SqlBulkCopy(_conection))
            {
                _sqlbc.DestinationTableName = NameOfTable;
                _sqlbc.BulkCopyTimeout = 0;
                if (SetMappingWithTable)
                {
                    foreach (DataColumn item in TableToSave.Columns)
                    {
                        _sqlbc.ColumnMappings.Add(item.ColumnName, item.ColumnName);
                    }
                }
                try
                {
                    _sqlbc.WriteToServer(TableToSave);
                    Result = "OK";
                }
                catch (Exception ex)
                {
                    Result = ex.Message;
                    _errors.Add(Result);
                    if (_conection.State == ConnectionState.Open) _conection.Close();
                }
            }
            _conection.Close();
            return Result;
        }

        /// <summary>
        /// Releases the DataSet and the connection and empties Errors, so errors must be read
        /// before this is called.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disponsing)
        {
            if (disponsing)
            {
                _DataSet.Dispose();
                _conection.Dispose();
                _errors.Clear();
            }
        }

        /// <summary>
        /// Reflects only the constructor's connectivity test.
        /// </summary>
        public bool ConectionState { get => _conectionState; }
        public List<string> Errors { get => _errors; }
        private List<TaskScript> TaskScripts
        {
            get
            {
                return _TaskScript;
            }

            set
            {
                _TaskScript = value;
            }
        }

        public string DatabaseName { get => _databaseName; }
        public string ServerName { get => _serverName; }
        /// <summary>
        /// Setting UserName or ConfigServer only changes the stored value; the connection built in
        /// the constructor is not rebuilt.
        /// </summary>
        public string UserName { get => _userName; set => _userName = value; }
        public DataConfig.Server ConfigServer { get => _configServer; set => _configServer = value; }
    }
}
