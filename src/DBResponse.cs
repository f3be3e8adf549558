/*
 * Holds the outcome of one request: token, start time, errors, the originating DBRequest, script
 * text fields and a result block. TableToJson flattens a DataTable into that result as row
 * dictionaries plus column metadata, replacing any earlier result.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Web;
using System.Data;
using System.Data.SqlClient;

namespace data.sql.v1.DB
{
    [DataContract()]
    public class DBResponse
    {
        /// <summary>
        /// DataHelper.Execute overwrites this token and requestOrigin with the request's own token
        /// and object.
        /// </summary>
        public string token = System.Guid.NewGuid().ToString();
        public DateTime startTime = DateTime.Now;
        public DateTime endTime;
        private List<string> _errors = new List<string>();

        public List<string> Errors
        {
            get { return _errors; }
            set { _errors = value; }
        }

        public DBRequest requestOrigin = new DBRequest();
        public ResultDBResponse result = new ResultDBResponse();


        public string SQLScriptInsert = "";
        public string SQLScriptUpdate = "";
        public string SQLScriptDelete = "";

        public class ResultDBResponse
        {
            /// <summary>
            /// IgnoreDataMember keeps the raw DataTable out of data-contract serialization; rows
            /// and cols carry its contents instead.
            /// </summary>
            [IgnoreDataMember]
            public DataTable tableOrigin = null;
            public int rowsCount = 0;
            public List<Dictionary<string, Object>> rows = new List<Dictionary<string, Object>>();
            public Dictionary<string, Object> cols = new Dictionary<string, Object>();
            public List<string> colsName = new List<string>();
        }


        public void TableToJson(DataTable _table)
        {
            ResultDBResponse resultTemp = new ResultDBResponse();

            List<Dictionary<string, Object>> rows = new List<Dictionary<string, Object>>();
            Dictionary<string, Object> row = new Dictionary<string, Object>();
            Dictionary<string, Object> ColumnHeaders = new Dictionary<string, Object>();
            Dictionary<string, Object> ColumnHeaderTemp = new Dictionary<string, Object>();


            // A null table leaves resultTemp empty, so the earlier result is still replaced by one
            // with zero rows and no columns.
            if (_table != null)
            {
                foreach (DataRow dr in _table.Rows)
                {
                    row = new Dictionary<string, object>();

                    foreach (DataColumn col in _table.Columns)
                    {
                        // Row keys are trimmed column names but cols keys are not, so a column
                        // "Name " is keyed "Name" in rows and "Name " in cols; DBNull cells stay
                        // DBNull.Value.
                        row.Add(col.ColumnName.Trim(), dr[col.ColumnName]);
                    }

                    rows.Add(row);
                }

                foreach (DataColumn col in _table.Columns)
                {
                    ColumnHeaderTemp = new Dictionary<string, Object>();

                    // This is the lower-cased CLR type name, e.g. "int32" for an Int32 column and
                    // "datetime" for a DateTime column.
                    ColumnHeaderTemp.Add("type", col.DataType.Name.ToString().ToLower());
                    ColumnHeaderTemp.Add("name", col.ColumnName.ToString());

                    ColumnHeaders.Add(col.ColumnName, ColumnHeaderTemp);
                    resultTemp.colsName.Add(col.ColumnName.ToString());
                }

                resultTemp.rows = rows;
                resultTemp.cols = ColumnHeaders;
                resultTemp.rowsCount = _table.Rows.Count;
                resultTemp.tableOrigin = _table;
            }

            result = resultTemp;
        }

    }
}
