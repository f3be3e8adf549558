/*
 * Covers requests marked transaction: true, which are queued and run together after the batch, and
 * bulk inserts through DataSQL.MasiveSaveData. The constructor resets T_SALDOS to balances 100 and
 * 0 and saves a transfer script plus a script that inserts the existing key 1.
 */
using data.sql.v1.Core;
using data.sql.v1.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;

namespace tests
{
    //Peticiones en transaccion (transaction: true) y guardado masivo.
    public class TransactionAndBulkTests
    {
        public TransactionAndBulkTests()
        {
            Db.Exec("DROP TABLE IF EXISTS T_SALDOS; CREATE TABLE T_SALDOS (ID INT PRIMARY KEY, SALDO INT); INSERT INTO T_SALDOS VALUES (1, 100), (2, 0);");
            Db.SaveScript("T_MOVER", "update T_SALDOS set SALDO = SALDO + {monto} where ID = {id}");
            Db.SaveScript("T_FALLA", "insert into T_SALDOS values (1, 0)");
        }

        /// <summary>
        /// A saved command (type 4) whose id and monto items fill the script placeholders.
        /// </summary>
        private static DBRequest Queued(string script, int id, int amount)
        {
            DBRequest _request = Db.Request(4, "", "", ("script", script), ("id", id), ("monto", amount));
            _request.transaction = true;
            return _request;
        }

        private static List<object> Balances()
        {
            return Db.Read("T_SALDOS", "1 = 1").OrderBy(r => r["ID"]).Select(r => r["SALDO"]).ToList();
        }

        [Fact]
        public void QueuedCommandsCommitTogetherAfterTheBatch()
        {
            DBRequest _take = Queued("T_MOVER", 1, -30), _give = Queued("T_MOVER", 2, 30);
            List<DBResponse> _responses = Db.Run(_take, _give);
            // Each queued request answers twice: once when queued, in batch order, and again after
            // the commit, in the same order.
            Assert.Equal(new[] { _take.token, _give.token, _take.token, _give.token }, _responses.Select(r => r.token));
            Assert.All(_responses, r => Assert.Empty(r.Errors));
            // The transfer commits as a whole: 100 minus 30 is 70 and 0 plus 30 is 30.
            Assert.Equal(new List<object> { 70, 30 }, Balances());
        }

        [Fact]
        public void QueuedCommandsRollBackWhenOneFails()
        {
            DBRequest _take = Queued("T_MOVER", 1, -30), _fail = Queued("T_FALLA", 0, 0);
            List<DBResponse> _responses = Db.Run(_take, _fail);
            // The last response of the failing request carries the duplicate-key error, and the
            // earlier transfer is rolled back, so the balances stay 100 and 0.
            Assert.Contains("Duplicate", _responses.Last(r => r.token == _fail.token).Errors.Single());
            Assert.Equal(new List<object> { 100, 0 }, Balances());
        }

        [Fact]
        public void MasiveSaveDataWritesRowsFromDictionariesAndTables()
        {
            DataSQL _sql = new DataSQL(new DataConfig.Server());
            List<Dictionary<string, object>> _rows = new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "SALDO", 5 }, { "ID", 3 } },
                new Dictionary<string, object> { { "SALDO", 6 }, { "ID", 4 } }
            };
            // The dictionary keys come in a different order from the table and are matched by
            // name; ID is mapped to int, and the method returns OK.
            Assert.Equal("OK", _sql.MasiveSaveData("T_SALDOS", _rows, new Dictionary<string, Type> { { "ID", typeof(int) } }));

            //Sin mapeo, las columnas van por posicion
            DataTable _table = new DataTable();
            _table.Columns.Add("A", typeof(int));
            _table.Columns.Add("B", typeof(int));
            _table.Rows.Add(5, 7);
            Assert.Equal("OK", _sql.MasiveSaveData("T_SALDOS", _table));
            // Ordered by ID 1 to 5, the balances are 100, 0, 5, 6 and 7.
            Assert.Equal(new List<object> { 100, 0, 5, 6, 7 }, Balances());
        }

        [Fact]
        public void MasiveSaveDataIntoMissingTableReturnsTheError()
        {
            DataSQL _sql = new DataSQL(new DataConfig.Server());
            List<Dictionary<string, object>> _rows = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "ID", 1 } } };
            // A missing table returns the error text, which names the table and is also the only
            // entry in Errors.
            string _result = _sql.MasiveSaveData("T_NO_EXISTE", _rows);
            Assert.Contains("T_NO_EXISTE", _result);
            Assert.Equal(new List<string> { _result }, _sql.Errors);
        }
    }
}
