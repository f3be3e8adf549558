/*
 * Reads a JSON array of DBRequest from the one file argument, executes it through a DataHelper
 * against a new DataConfig.Server, and prints each response's token, Errors and result as indented
 * JSON, then the helper's own Errors if there are any.
 */
using data.sql.v1.Core;
using data.sql.v1.DB;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace example
{
    //Hace la parte del host: lee un arreglo JSON de DBRequest, lo ejecuta e imprime las respuestas.
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Uso: example <archivo de peticiones .json>");
                // A wrong argument count exits with 2; any run that gets past this check returns
                // 0, even when errors were printed.
                return 2;
            }
            List<DBRequest> _requests = JsonConvert.DeserializeObject<List<DBRequest>>(File.ReadAllText(args[0]));
            DataHelper _helper = new DataHelper { dBRequests = _requests };
            List<DBResponse> _responses = _helper.Execute(new DataConfig.Server());
            foreach (DBResponse _response in _responses)
            {
                Console.WriteLine(JsonConvert.SerializeObject(new { _response.token, _response.Errors, _response.result }, Formatting.Indented));
            }
            if (_helper.Errors.Count != 0) Console.WriteLine(JsonConvert.SerializeObject(new { _helper.Errors }, Formatting.Indented));
            return 0;
        }
    }
}
