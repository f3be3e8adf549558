/*
 * Four static methods, sharing one parameter list, each produce a value for one item of a request:
 * the whole form as a list of requests, the current request, the item, and a DataSQL object.
 * GetNumberCorrelative and GetNextId return the item's existing value unless the request type is
 * 1; otherwise they query for a new number. GetParentId copies a value from another request in the
 * form, found by token. GetQueryId runs a query taken from the item's action args and reads one
 * column of its first row. Every failure is raised as an exception with a Spanish message.
 */
using data.sql.v1.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace data.sql.v1.Core
{
    public class DataActions
    {
        /// <summary>
        /// Runs the named script through a DataHelper, passing the action args, and returns the
        /// NUMERO column of the first row of the first response as a string. The server settings
        /// come from a freshly created DataConfig.Server, not from SQLObject.
        /// </summary>
        public static Object GetNumberCorrelative(List<DBRequest> SQLForm, DBRequest SQLFormRequest, DBRequest.ItemDBRequest SQLFormRequestItem, DataSQL SQLObject)
        {
            String resultado = String.Empty;
            DataHelper Req = new DataHelper();            
            DBRequest q = new DBRequest();
            DataConfig.Server ds = new DataConfig.Server();
            List<DBResponse> re = new List<DBResponse>();

            // For a request type other than 1, the item's value is returned unchanged and no
            // script runs.
            if (SQLFormRequest.type != 1) return SQLFormRequestItem.value;

            q.add_item("script", "gbl_obtener_numero_correlativo_por_tipo");
            q.add_item(SQLFormRequestItem.action.args);

            Req.dBRequests.Add(q);
            re = Req.Execute(ds);

            if (Req.Errors.Count != 0)
            {
                throw new System.Exception("Ocurrió un problema al generar correlativo, la operación no se puede continuar.");
            }

            // An empty result is treated as a failure rather than returned as an empty string.
            if (re[0].result.rowsCount > 0)
            {
                resultado = re[0].result.rows[0]["NUMERO"].ToString();
            }
            else
            {
                throw new System.Exception("La operación generar correlativo no genero ningún resultado.");
            }



            return resultado;
        }

        /// <summary>
        /// Builds a MAX+1 query over the item's originalName column in the request's table. An
        /// optional columns arg restricts it to rows matching this request's values, and an
        /// optional max_length arg zero-pads the result.
        /// </summary>
        public static Object GetNextId(List<DBRequest> SQLForm, DBRequest SQLFormRequest, DBRequest.ItemDBRequest SQLFormRequestItem, DataSQL SQLObject)
        {
            Object max_length = SQLFormRequest.search_item_value("max_length", SQLFormRequestItem.action.args);
            Object _columns = SQLFormRequest.search_item_value("columns", SQLFormRequestItem.action.args);
            // Because of ISNULL(...,0)+1, an empty table, or no matching rows, yields 1. The
            // column is cast to INT, so non-numeric stored values make the query fail.
            String script = String.Format("SELECT ISNULL(MAX(CAST({0} AS INT)),0)+1 as NUMERO from {1} WITH (NOLOCK)", DataSQL.GetQuotedColumn(SQLFormRequestItem.originalName), DataSQL.GetQuotedTable(SQLFormRequest.table));
            Object obj = new Object();

            DataConfig.Server ds = SQLObject.ConfigServer;

            DataSQL ds_sql = new DataSQL(ds);
            DBResponse s = new DBResponse();
            Int32 max_length_int = 0;

            if (SQLFormRequest.type != 1) return SQLFormRequestItem.value;

            String where = "";
            String[] _column = null;
            if (_columns == null) _columns = "";
            String str_columns = (String)_columns;

            if (str_columns.Length > 0)
            {
                // Names may be separated by comma, semicolon, pipe or hyphen. With columns
                // "empresa;serie" and item values 1 and A, the filter becomes empresa='1' AND
                // serie='A'. Single quotes inside a value are doubled.
                _column = str_columns.Split(new Char[] { ',', ';', '|', '-' });

                foreach (String s_column in _column)
                {
                    if (where.Length > 0) where += " AND ";
                    Object value = SQLFormRequest.search_item_value(s_column, null);
                    // Every listed column must exist as an item in the current request, or the
                    // whole operation aborts.
                    if (value == null) throw new System.Exception(String.Format("La columna de referencia [{0}] no existe en la petición.", s_column));

                    where += String.Format("{0}='{1}'", s_column, value.ToString().Replace("'", "''"));
                }

                script = String.Format("{0} where {1}", script, where);
            }

            s = ds_sql.RunQuery(script);
            if (s.Errors.Count != 0)
            {
                String _error = "";

                // All error texts are joined with no separator into one message.
                foreach (String err in s.Errors)
                {
                    _error += err;
                }

                throw new System.Exception("Ocurrió un problema al generar correlativo, la operación no puede continuar [" + _error + "].");
            }


            if (s.result.rowsCount != 0)
            {

                obj = s.result.rows[0]["NUMERO"].ToString();

                if (max_length != null)
                {
                    try
                    {
                        // A non-numeric, zero or negative max_length skips padding and falls
                        // through to return the bare number.
                        if (Int32.TryParse(max_length.ToString(), out max_length_int))
                        {
                            if (max_length_int > 0)
                            {

                                // The number gets twenty zeros in front before GetRight is applied
                                // with max_length. For NUMERO 42 and max_length 5, the string
                                // passed is "0000000000000000000042" together with 5.
                                return global.helper.Utils.GetRight(String.Format("00000000000000000000{0}", obj), max_length_int);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        throw new System.Exception(e.Message.ToString());
                    }
                    
                }


                return (String)obj;
            }
            else
            {
                throw new System.Exception("La operación generar correlativo no genero ningún resultado.");
            }

        }

        /// <summary>
        /// Searches the form for the first request whose token equals the token arg and returns
        /// that request's value for the column arg. It throws if either arg is missing or the
        /// column is absent, and returns null if no token matches.
        /// </summary>
        public static Object GetParentId(List<DBRequest> SQLForm, DBRequest SQLFormRequest, DBRequest.ItemDBRequest SQLFormRequestItem, DataSQL SQLObject)
        {
            Object _token = SQLFormRequest.search_item_value("token", SQLFormRequestItem.action.args);
            Object _column = SQLFormRequest.search_item_value("column", SQLFormRequestItem.action.args);

            if (_token == null) throw new System.Exception("No se ha indicado el parametro [token].");
            if (_column == null) throw new System.Exception("No se ha indicado el parametro [column].");

            foreach(DBRequest r in SQLForm)
            {
                // Only the first matching request is used; later requests with the same token are
                // ignored.
                if (r.token == (String)_token)
                {
                    Object search_item = r.search_item_value((String)_column, r.items);
                    if (search_item == null) throw new System.Exception("La columna indicada en el parametro [column] no existe.");
                    return (String)search_item;
                }
            }


            return null;
        }

        /// <summary>
        /// Copies the action args into a new request and adds one parameter for each refers name
        /// that exists in the current request. Names that do not exist are skipped silently. Unlike
        /// the two number generators, it has no request-type check.
        /// </summary>
        public static Object GetQueryId(List<DBRequest> SQLForm, DBRequest SQLFormRequest, DBRequest.ItemDBRequest SQLFormRequestItem, DataSQL SQLObject)
        {
            Object _prop_column = SQLFormRequest.search_item_value("column", SQLFormRequestItem.action.args);
            Object _prop_refers = SQLFormRequest.search_item_value("refers", SQLFormRequestItem.action.args);
            String resultado = String.Empty;
            DataHelper Req = new DataHelper();
            DBRequest q = new DBRequest();
            DataConfig.Server ds = SQLObject.ConfigServer;
            List<DBResponse> re = new List<DBResponse>();
            String[] _refers = null;

            q.add_item(SQLFormRequestItem.action.args);

            if (_prop_refers == null) _prop_refers = "";
            String str_refers = (String)_prop_refers;

            if (str_refers.Length > 0)
            {
                _refers = str_refers.Split(new Char[] { ',', ';', '|', '-' });

                foreach (String s_refer in _refers)
                {
                    if (SQLFormRequest.search_item(s_refer, SQLFormRequest.items) != null)
                    {
                        DBRequest.ItemDBRequest itemRequest = SQLFormRequest.search_item(s_refer, SQLFormRequest.items);
                        q.add_item(s_refer, itemRequest.value, "value", null, null);
                    }
                }
            }

            Req.dBRequests.Add(q);
            re = Req.Execute(ds);

            // A single error on the first response is rethrown with its own text. Other errors
            // surface only through the helper's Errors list.
            if (re[0].Errors.Count == 1)
            {
                throw new System.Exception(re[0].Errors[0].ToString());
            }

            if (Req.Errors.Count != 0)
            {
                throw new System.Exception("Ocurrió un problema al generar correlativo, la operación no se puede continuar.");
            }

            if (_prop_column != null)
            {
                if (re[0].result.rowsCount > 0)
                {
                    // The column is checked with ContainsKey so that a missing column produces a
                    // message that names it.
                    if (re[0].result.rows[0].ContainsKey((String)_prop_column))
                    {
                        resultado = re[0].result.rows[0][(String)_prop_column].ToString();
                    }
                    else
                    {
                        throw new System.Exception(String.Format("La columna [{0}] no existe en el query solicitado.", _prop_column));
                    }
                }
                else
                {
                    throw new System.Exception("La operación generar correlativo no genero ningún resultado.");
                }
            }
            else
            {
                // Without a column arg the query still runs, and its errors can still abort, but
                // its rows are ignored.
                resultado = SQLFormRequestItem.value.ToString();
            }



            return resultado;
        }
    }
}
