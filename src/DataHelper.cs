/*
 * Runs a batch of DBRequest objects through one DataSQL instance and gathers their responses.
 * Execute dispatches each request by its type code and keeps a running error count. Only when that
 * count is zero does it append the responses from sql.ExecuteTask. Connection details and
 * DataSQL's final error list are exposed on the helper after the call.
 */
using data.sql.v1.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;

namespace data.sql.v1.Core
{
    public class DataHelper
    {
        public List<String> Errors = new List<String>();
        public List<DBRequest> dBRequests = new List<DBRequest>();

        public String DatabaseName { get; set; }
        public String ServerName { get; set; }
        public String UserName { get; set; }
        public String UserNameSession { get; set; }
        public String UserPwdSession { get; set; }

        public List<DBResponse> Execute(DataConfig.Server _dataConfig)
        {
            List<DBResponse> _respuesta = new List<DBResponse>();

            DataSQL sql = new DataSQL(_dataConfig);

            // The count starts from errors DataSQL already holds after construction, so any of
            // those also prevent ExecuteTask from running.
            Int32 count_Errors = sql.Errors.Count;
            List<DBResponse> _responseTasks = new List<DBResponse>();

            sql._dBRequests = this.dBRequests;
            if (sql.ConectionState)
            {
                foreach (DBRequest _request in this.dBRequests)
                {
                    // A type outside 0 to 8 matches no branch and keeps this empty, error-free
                    // response.
                    DBResponse _response = new DBResponse();
                    // These are set inside the loop, so they keep their earlier values when the
                    // connection state is false or the batch is empty.
                    DatabaseName = sql.DatabaseName;
                    ServerName = sql.ServerName;
                    UserName = sql.UserName;


                    if (_request.type == 0) _response = sql.RunQuery(_request, _dataConfig._transactRules, _dataConfig._transactField, 1, _request.transaction);
                    if (_request.type == 1) _response = sql.InsertData(_request);
                    if (_request.type == 2) _response = sql.UpdateData(_request);
                    if (_request.type == 3) _response = sql.DeleteData(_request);
                    if (_request.type == 4) _response = sql.RunQuery(_request, _dataConfig._transactRules, _dataConfig._transactField, 2, _request.transaction);
                    if (_request.type == 5) _response = sql.RunQuery(_request.table, _request, CommandType.StoredProcedure, false, _request.transaction);
                    if (_request.type == 6) _response = sql.RunCommand(_request.table, _request, null, CommandType.StoredProcedure, _request.transaction);
                    if (_request.type == 7) _response = sql.EmailData(_request, _dataConfig._transactRules, _dataConfig._transactField, _request.transaction, null);
                    if (_request.type == 8) _response = sql.RunQuery(_request);


                    _response.token = _request.token;
                    _response.requestOrigin = _request;

                    count_Errors = count_Errors + _response.Errors.Count();

                    // Types 1 to 3 (InsertData, UpdateData, DeleteData) add a response only when
                    // it has errors; other types always add one. Example: types [0, 1] with no
                    // errors yield one response plus the ExecuteTask results.
                    if (!(_request.type > 0 && _request.type < 4)) _respuesta.Add(_response);

                    if ((_request.type > 0 && _request.type < 4) && _response.Errors.Count() > 0)  _respuesta.Add(_response);

                }
            }

            if (count_Errors == 0)
            {
                _responseTasks = sql.ExecuteTask();

                foreach(DBResponse _response in _responseTasks)
                {
                    _respuesta.Add(_response);
                }

            }



            // Earlier contents of Errors are discarded in favour of DataSQL's list.
            this.Errors = sql.Errors;

            return _respuesta;
        }


    }
}
