/*
 * Checks the values the batch runner computes for items that carry an action instead of a value
 * during inserts (type 1): GetNextId, GetParentId, GetQueryId and GetNumberCorrelative. The
 * constructor rebuilds four tables and saves two scripts, so every test starts from the same rows.
 * Each test sends a JSON batch through Db.RunJson and reads the stored rows back with Db.Read.
 * Error cases look at the single message left in a response's Errors list.
 */
using data.sql.v1.DB;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace tests
{
    //Valores calculados de los items (action.name) en inserciones.
    public class DataActionsTests
    {
        public DataActionsTests()
        {
            // Tables are dropped and recreated so earlier runs leave nothing behind: two products
            // with ids 7 and 8 and one correlative of type FAC.
            Db.Exec("DROP TABLE IF EXISTS T_CABECERA; CREATE TABLE T_CABECERA (ID VARCHAR(10), SERIE VARCHAR(5));"
                + " DROP TABLE IF EXISTS T_DETALLE; CREATE TABLE T_DETALLE (ID_CAB VARCHAR(10), ID_PRODUCTO INT, NUMERO VARCHAR(20), CODIGO VARCHAR(10));"
                + " DROP TABLE IF EXISTS T_PRODUCTOS; CREATE TABLE T_PRODUCTOS (ID INT, CODIGO VARCHAR(10)); INSERT INTO T_PRODUCTOS VALUES (7, 'P7'), (8, 'P8');"
                + " DROP TABLE IF EXISTS T_CORRELATIVOS; CREATE TABLE T_CORRELATIVOS (TIPO VARCHAR(5), NUMERO VARCHAR(20)); INSERT INTO T_CORRELATIVOS VALUES ('FAC', 'F001-000123');");
            // The {tipo} placeholder is filled from the GetNumberCorrelative action's own args,
            // here tipo FAC, so NUMERO receives the stored correlative text.
            Db.SaveScript("gbl_obtener_numero_correlativo_por_tipo", "select NUMERO from T_CORRELATIVOS where TIPO = '{tipo}'");
            // GetQueryId fills {CODIGO} from the request item named in its refers arg, so the
            // detail item CODIGO P8 selects product id 8.
            Db.SaveScript("T_PRODUCTO_POR_CODIGO", "select ID, CODIGO from T_PRODUCTOS where CODIGO = '{CODIGO}'");
        }

        /// <summary>
        /// The header carries token cab so the detail's GetParentId can reach it in the same batch.
        /// max_length 4 pads the generated id to four digits: the first run stores 0001, the second
        /// 0002.
        /// </summary>
        private const string HeaderAndDetail = """
            [ { "token": "cab", "type": 1, "table": "T_CABECERA", "items": [
                  { "name": "SERIE", "value": "A" },
                  { "name": "ID", "action": { "name": "GetNextId", "args": [ { "name": "max_length", "value": "4" } ] } } ] },
              { "type": 1, "table": "T_DETALLE", "items": [
                  { "name": "CODIGO", "value": "P8" },
                  { "name": "ID_CAB", "action": { "name": "GetParentId", "args": [ { "name": "token", "value": "cab" }, { "name": "column", "value": "ID" } ] } },
                  { "name": "ID_PRODUCTO", "action": { "name": "GetQueryId", "args": [ { "name": "script", "value": "T_PRODUCTO_POR_CODIGO" },
                      { "name": "column", "value": "ID" }, { "name": "refers", "value": "CODIGO" } ] } },
                  { "name": "NUMERO", "action": { "name": "GetNumberCorrelative", "args": [ { "name": "tipo", "value": "FAC" } ] } } ] } ]
            """;

        [Fact]
        public void BatchStoresComputedHeaderAndDetailValues()
        {
            // An empty result means no request failed, since inserts answer only on error. Running
            // the same batch twice shows that GetNextId counts the header already stored.
            Assert.Empty(Db.RunJson(HeaderAndDetail));
            Assert.Empty(Db.RunJson(HeaderAndDetail));
            Assert.Equal(new[] { "0001", "0002" }, Db.Read("T_CABECERA", "1 = 1").Select(r => r["ID"]).OrderBy(v => v));
            // Each detail must hold the header id generated in its own batch, the product id found
            // by code and the correlative copied unchanged.
            List<Dictionary<string, object>> _details = Db.Read("T_DETALLE", "1 = 1").OrderBy(r => r["ID_CAB"]).ToList();
            Assert.Equal(new[] { "0001", "0002" }, _details.Select(r => r["ID_CAB"]));
            Assert.All(_details, r => Assert.Equal(8, r["ID_PRODUCTO"]));
            Assert.All(_details, r => Assert.Equal("F001-000123", r["NUMERO"]));
        }

        /// <summary>
        /// Builds a single insert whose GetNextId counts only rows that match the listed reference
        /// columns. It returns null when the insert succeeded, because SingleOrDefault gives null
        /// on an empty response list, and otherwise the one error message.
        /// </summary>
        private static string NextIdInSerie(string serie, string columns)
        {
            return Db.RunJson("""
                [ { "type": 1, "table": "T_CABECERA", "items": [ { "name": "SERIE", "value": "SERIE_X" },
                    { "name": "ID", "action": { "name": "GetNextId", "args": [ { "name": "columns", "value": "COLUMNS_X" } ] } } ] } ]
                """.Replace("SERIE_X", serie).Replace("COLUMNS_X", columns)).SingleOrDefault()?.Errors.Single();
        }

        [Fact]
        public void NextIdCountsOnlyRowsWithTheSameReferenceColumns()
        {
            // Without max_length there is no padding: two inserts in serie A get ids 1 and 2,
            // while serie B starts again at 1.
            Assert.Null(NextIdInSerie("A", "SERIE"));
            Assert.Null(NextIdInSerie("A", "SERIE"));
            Assert.Null(NextIdInSerie("B", "SERIE"));
            Assert.Equal(new[] { "A1", "A2", "B1" }, Db.Read("T_CABECERA", "1 = 1").Select(r => (string)r["SERIE"] + r["ID"]).OrderBy(v => v));
            // FECHA is named as a reference column, but the request has no item called FECHA.
            Assert.Equal("La columna de referencia [FECHA] no existe en la petición.", NextIdInSerie("A", "SERIE,FECHA"));
        }

        /// <summary>
        /// The header has a fixed ID 9 and token cab; the detail's GetParentId args are replaced
        /// with the given text. Single makes the test fail unless exactly one error comes back.
        /// </summary>
        private static string ParentIdError(string args)
        {
            return Db.RunJson("""
                [ { "token": "cab", "type": 1, "table": "T_CABECERA", "items": [ { "name": "ID", "value": "9" } ] },
                  { "type": 1, "table": "T_DETALLE", "items": [ { "name": "ID_CAB", "action": { "name": "GetParentId", "args": [ ARGS ] } } ] } ]
                """.Replace("ARGS", args)).Single().Errors.Single();
        }

        [Fact]
        public void ParentIdNeedsTokenAndAColumnOfTheParent()
        {
            Assert.Equal("No se ha indicado el parametro [token].", ParentIdError("""{ "name": "column", "value": "ID" }"""));
            Assert.Equal("No se ha indicado el parametro [column].", ParentIdError("""{ "name": "token", "value": "cab" }"""));
            // SERIE is a column of the table but not an item of the parent request, which holds
            // only ID.
            Assert.Equal("La columna indicada en el parametro [column] no existe.",
                ParentIdError("""{ "name": "token", "value": "cab" }, { "name": "column", "value": "SERIE" }"""));
        }
    }
}
