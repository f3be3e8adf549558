/*
 * Runs one request of each DataHelper type against T_CLIENTES: 0 saved query, 1 insert, 2 update,
 * 3 delete, 4 saved command, 5 and 6 stored procedure read as rows or run as a command, 8 read by
 * table and condition. Before every test the constructor rebuilds the table with four rows in
 * three cities and recreates both procedures. Results are checked through the response errors and
 * by reading rows back with Db.Read.
 */
using data.sql.v1.DB;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace tests
{
    //Tipos de peticion 0 a 6 y 8 por DataHelper.Execute.
    public class DataHelperTests
    {
        public DataHelperTests()
        {
            // Two of the four rows share the city Lima, which the query, update, delete and
            // procedure tests rely on.
            Db.Exec("DROP TABLE IF EXISTS T_CLIENTES; CREATE TABLE T_CLIENTES (ID INT PRIMARY KEY, NOMBRE VARCHAR(50), CIUDAD VARCHAR(50));"
                + " INSERT INTO T_CLIENTES VALUES (1, 'Ana', 'Lima'), (2, 'Luis', 'Cusco'), (3, 'Rosa', 'Lima'), (4, 'Juan', 'Piura');"
                + " DROP PROCEDURE IF EXISTS t_por_ciudad; CREATE PROCEDURE t_por_ciudad(IN p_ciudad VARCHAR(50)) SELECT NOMBRE FROM T_CLIENTES WHERE CIUDAD = p_ciudad ORDER BY ID;"
                + " DROP PROCEDURE IF EXISTS t_mudar; CREATE PROCEDURE t_mudar(IN p_id INT, IN p_ciudad VARCHAR(50)) UPDATE T_CLIENTES SET CIUDAD = p_ciudad WHERE ID = p_id");
        }

        /// <summary>
        /// Fails the test if the response carries any error, then keeps the NOMBRE value of each
        /// row in the order returned.
        /// </summary>
        private static List<object> Names(DBResponse response)
        {
            Assert.Empty(response.Errors);
            return response.result.rows.Select(r => r["NOMBRE"]).ToList();
        }

        [Fact]
        public void SavedQueryFoundByNameRunsWithItemsAsParameters()
        {
            // The script is saved under code T_POR_CIUDAD but named t_clientes_por_ciudad, and the
            // request finds it by that name. {ciudad} is filled with Lima, while the frecuencia
            // item, absent from the script, does not stop the run.
            Db.SaveScript("T_POR_CIUDAD", "select NOMBRE from T_CLIENTES where CIUDAD = '{ciudad}' order by ID", "t_clientes_por_ciudad");
            DBResponse _response = Db.Run(Db.Request(0, "", "", ("script", "t_clientes_por_ciudad"), ("ciudad", "Lima"), ("frecuencia", "*/5 * * * *")))[0];
            Assert.Equal(new List<object> { "Ana", "Rosa" }, Names(_response));
        }

        [Fact]
        public void SavedQueryPagesOnServerWithTotalAndFilters()
        {
            Db.SaveScript("T_TODOS", "select ID, NOMBRE, CIUDAD from T_CLIENTES");
            // pagenum counts from zero: with pagesize 2, page 1 of the four names sorted
            // descending holds the third and fourth names. rowsCount stays 4, the total before
            // paging.
            DBRequest _page = Db.Request(0, "", "", ("script", "T_TODOS"), ("pagesize", "2"), ("pagenum", "1"), ("sortdatafield", "NOMBRE"), ("sortorder", "desc"));
            DBResponse _response = Db.Run(_page)[0];
            Assert.Equal(new List<object> { "Juan", "Ana" }, Names(_response));
            Assert.Equal(4, _response.result.rowsCount);

            //Sin columna de orden: ordena por la primera columna
            DBRequest _filtered = Db.Request(0, "", "", ("script", "T_TODOS"), ("pagesize", "5"), ("pagenum", "0"));
            // The filter matches the rows whose CIUDAD contains the text, here both Lima rows, and
            // rowsCount counts only the filtered rows.
            _filtered.add_filter("CIUDAD", "im");
            _response = Db.Run(_filtered)[0];
            Assert.Equal(new List<object> { "Ana", "Rosa" }, Names(_response));
            Assert.Equal(2, _response.result.rowsCount);
        }

        [Fact]
        public void UnknownSavedQueryGivesItsMessage()
        {
            // An unknown script gives a response whose only error is this message, not an
            // exception.
            DBResponse _response = Db.Run(Db.Request(0, "", "", ("script", "NO_EXISTE")))[0];
            Assert.Equal(new List<string> { "No existe el query en la base de datos." }, _response.Errors);
        }

        [Fact]
        public void InsertAddsTheRowAndAnswersOnlyOnError()
        {
            // Items come in a different order from the table columns and are matched by name. An
            // empty list means success, since an insert answers only on error.
            List<DBResponse> _responses = Db.Run(Db.Request(1, "T_CLIENTES", "", ("NOMBRE", "Pedro"), ("ID", 10), ("CIUDAD", "Tacna")));
            Assert.Empty(_responses);
            Assert.Equal("Pedro", Db.Read("T_CLIENTES", "ID = 10").Single()["NOMBRE"]);

            // Reusing ID 10 breaks the primary key, and the database message reaches the response
            // errors.
            DBResponse _duplicate = Db.Run(Db.Request(1, "T_CLIENTES", "", ("ID", 10)))[0];
            Assert.Contains("Duplicate", _duplicate.Errors.Single());
        }

        [Fact]
        public void UpdateSetsItemsWhereCondition()
        {
            // The condition is plain SQL text and each item becomes a column assignment, so rows 1
            // and 3 both change.
            Assert.Empty(Db.Run(Db.Request(2, "T_CLIENTES", "CIUDAD = 'Lima'", ("CIUDAD", "Ica"), ("NOMBRE", "X"))));
            Assert.Equal(new[] { 1, 3 }, Db.Read("T_CLIENTES", "CIUDAD = 'Ica' AND NOMBRE = 'X'").Select(r => (int)r["ID"]));
            Assert.Equal(2, Db.Read("T_CLIENTES", "CIUDAD <> 'Ica'").Count);
        }

        [Fact]
        public void DeleteRemovesRowsWhereCondition()
        {
            // Deleting the two Lima rows leaves ids 2 and 4.
            Assert.Empty(Db.Run(Db.Request(3, "T_CLIENTES", "CIUDAD = 'Lima'")));
            Assert.Equal(new[] { 2, 4 }, Db.Read("T_CLIENTES", "1 = 1").Select(r => (int)r["ID"]));
        }

        [Fact]
        public void TableAndColumnNamesAreQuotedInEveryWriteAndRead()
        {
            // Names with spaces must be quoted in every statement. The table is given with a
            // schema, without one and already bracketed, and all three forms must reach the same
            // table. GetNextId with no args gives 1 on the empty table, which the later update and
            // delete by ID 1 depend on.
            Db.Exec("DROP TABLE IF EXISTS [T ZONAS]; CREATE TABLE [T ZONAS] (ID INT PRIMARY KEY, [NOMBRE ZONA] VARCHAR(20))");
            Assert.Empty(Db.RunJson(@"[ { ""type"": 1, ""table"": ""dbo.T ZONAS"", ""items"": [ { ""name"": ""NOMBRE ZONA"", ""value"": ""Norte"" },
                { ""name"": ""ID"", ""action"": { ""name"": ""GetNextId"", ""args"": [] } } ] } ]"));
            Assert.Empty(Db.Run(Db.Request(2, "T ZONAS", "ID = 1", ("NOMBRE ZONA", "Sur"))));
            Assert.Equal("Sur", Db.Read("[dbo].[T ZONAS]", "ID = 1").Single()["NOMBRE ZONA"]);
            Assert.Empty(Db.Run(Db.Request(3, "T ZONAS", "ID = 1")));
            Assert.Empty(Db.Read("T ZONAS", "1 = 1"));
        }

        [Fact]
        public void SavedCommandRunsWithItemsAsParameters()
        {
            // {id} is left without quotes for a number. For a command, rowsCount holds the rows
            // affected, here 1.
            Db.SaveScript("T_RENOMBRAR", "update T_CLIENTES set NOMBRE = '{nombre}' where ID = {id}");
            DBResponse _response = Db.Run(Db.Request(4, "", "", ("script", "T_RENOMBRAR"), ("nombre", "Ana María"), ("id", 1)))[0];
            Assert.Empty(_response.Errors);
            Assert.Equal(1, _response.result.rowsCount);
            Assert.Equal("Ana María", Db.Read("T_CLIENTES", "ID = 1").Single()["NOMBRE"]);
        }

        [Fact]
        public void ProcedureReturnsRowsGivenOnlyItsParameters()
        {
            // Item otro is not a parameter of t_por_ciudad and is left out; only p_ciudad is
            // passed.
            DBResponse _response = Db.Run(Db.Request(5, "t_por_ciudad", "", ("otro", 1), ("p_ciudad", "Lima")))[0];
            Assert.Equal(new List<object> { "Ana", "Rosa" }, Names(_response));
        }

        [Fact]
        public void ProcedureRunsAsCommand()
        {
            // Type 6 runs the procedure without reading rows, so the effect is checked by reading
            // the table.
            DBResponse _response = Db.Run(Db.Request(6, "t_mudar", "", ("p_id", 2), ("p_ciudad", "Lima")))[0];
            Assert.Empty(_response.Errors);
            Assert.Equal("Lima", Db.Read("T_CLIENTES", "ID = 2").Single()["CIUDAD"]);
        }

        [Fact]
        public void ReadNeedsTableAndCondition()
        {
            Assert.Equal(2, Db.Read("T_CLIENTES", "CIUDAD = 'Lima'").Count);
            // A missing condition item and an empty one give two different messages.
            Assert.Equal("Falta definir la variable [table] o [condition].", Db.Run(Db.Request(8, "", "", ("table", "T_CLIENTES")))[0].Errors.Single());
            Assert.Equal("Las variables [table] o [condition] deben tener un valor.", Db.Run(Db.Request(8, "", "", ("table", "T_CLIENTES"), ("condition", "")))[0].Errors.Single());
        }

        [Fact]
        public void InsertWithoutTableGivesItsMessage()
        {
            // Type 1 with an empty table name answers with this message instead of running an
            // insert.
            DBResponse _response = Db.Run(Db.Request(1, "", "", ("ID", 11)))[0];
            Assert.Equal("La peticion no tiene tabla o items para procesar.", _response.Errors.Single());
        }
    }
}
