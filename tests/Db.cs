/*
 * Helper for the tests: it prepares data with DataSQL itself and runs requests as the host does,
 * through DataHelper.Execute with a default DataConfig.Server. Parallel runs are turned off for
 * the assembly because every class shares one database and rebuilds its tables in the constructor.
 */
using data.sql.v1.Core;
using data.sql.v1.DB;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    //Prepara los datos de las pruebas con el propio DataSQL y ejecuta peticiones como el host.
    internal static class Db
    {
        public static void Exec(string sql, DBRequest parameters = null)
        {
            // Any error fails the calling test at the step that prepares data.
            DBResponse _response = new DataSQL(new DataConfig.Server()).RunCommand(sql, parameters);
            Assert.Empty(_response.Errors);
        }

        public static void SaveScript(string code, string script, string name = null)
        {
            // The name defaults to the code, so the script can be found by either one.
            DBRequest _row = Request(0, "", "", ("c", code), ("n", name ?? code), ("s", script));
            Exec("DELETE FROM W_SCRIPTS WHERE C_SCRIPT = @c; INSERT INTO W_SCRIPTS (C_SCRIPT, NOM_SCRIPT, CADENA_SCRIPT) VALUES (@c, @n, @s)", _row);
        }

        public static DBRequest Request(int type, string table, string condition, params (string name, object value)[] items)
        {
            DBRequest _request = new DBRequest { type = type, table = table, condition = condition };
            // Items are added in the order given.
            foreach ((string name, object value) _item in items) _request.add_item(_item.name, _item.value);
            return _request;
        }

        public static List<DBResponse> Run(params DBRequest[] requests)
        {
            return new DataHelper { dBRequests = requests.ToList() }.Execute(new DataConfig.Server());
        }

        //Un lote escrito como lo envia el host
        public static List<DBResponse> RunJson(string json)
        {
            // The JSON is read into DBRequest objects the same way a batch from the host is.
            return Run(JsonConvert.DeserializeObject<List<DBRequest>>(json).ToArray());
        }

        public static List<Dictionary<string, object>> Read(string table, string condition)
        {
            // A read is a type 8 request with table and condition items, and any error fails the
            // test.
            DBResponse _response = Run(Request(8, "", "", ("table", table), ("condition", condition)))[0];
            Assert.Empty(_response.Errors);
            return _response.result.rows;
        }
    }
}
