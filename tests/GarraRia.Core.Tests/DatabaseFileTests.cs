/*
 * Checks that a SQLite file reached through Database keeps values exact across a backup and
 * restore, and when Dapper reads them back. Each instance works in its own folder under the temp
 * path, named with a fresh GUID and removed in Dispose, so no two runs share a file.
 */
using System;
using System.IO;
using System.Linq;
using Dapper;
using GarraRia.Core.Data;
using Xunit;

namespace GarraRia.Core.Tests
{
    public class DatabaseFileTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "garraria-file-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // A missing or busy folder raises an IOException (DirectoryNotFoundException is one),
            // which is swallowed so cleanup never fails a test.
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        private class Probe
        {
            public long Id { get; set; }
            public string Name { get; set; }
            public decimal Price { get; set; }
            public DateTime SoldAt { get; set; }
            public bool Paid { get; set; }
            public string Note { get; set; }
        }

        [Fact]
        public void BackupTo_ThenRestoreFrom_BringsBackTheDataAsItWas()
        {
            // The milliseconds make the round trip prove that sub-second precision survives.
            var soldAt = new DateTime(2025, 7, 26, 23, 59, 58, 123);
            var backup = Path.Combine(_folder, "backup.db");
            using var db = Database.ForSqliteFile(Path.Combine(_folder, "till.db"));
            db.Migrate(upToVersion: 0);     // only the bookkeeping tables, which mark the file as one of ours
            db.Run(cn => cn.Execute("CREATE TABLE probe (id INTEGER PRIMARY KEY, name TEXT, price MONEY, sold_at DATETIME, paid BOOLEAN, note TEXT)"));
            db.InTransaction((cn, tx) => cn.Execute(
                "INSERT INTO probe (id, name, price, sold_at, paid, note) VALUES (@Id, @Name, @Price, @SoldAt, @Paid, @Note)",
                new[]
                {
                    new Probe { Id = 1, Name = "Café crème 北京", Price = 12.35m, SoldAt = soldAt, Paid = true },
                    new Probe { Id = 2, Name = "Tea", Price = 0.1m, SoldAt = soldAt, Paid = false, Note = "" },
                }, tx));

            db.BackupTo(backup);
            // After the backup, row 1 is deleted and row 2 is changed, so only a real restore can
            // bring back the asserted values.
            db.Run(cn => cn.Execute("DELETE FROM probe WHERE id = 1; UPDATE probe SET price = 9.99, note = 'changed'"));
            db.RestoreFrom(backup);

            var rows = db.Run(cn => cn.Query<Probe>("SELECT * FROM probe ORDER BY id").ToList());
            Assert.Equal(2, rows.Count);
            // Row 1 was inserted with no Note and must come back null, while row 2's empty Note
            // must stay empty, so null and empty are kept apart.
            Assert.Equal(("Café crème 北京", 12.35m, soldAt, true, (string)null), (rows[0].Name, rows[0].Price, rows[0].SoldAt, rows[0].Paid, rows[0].Note));
            Assert.Equal(("Tea", 0.1m, soldAt, false, ""), (rows[1].Name, rows[1].Price, rows[1].SoldAt, rows[1].Paid, rows[1].Note));
        }

        [Fact]
        public void Query_AnExpressionColumnGivesEachRowItsOwnValue()
        {
            using var db = Database.ForSqliteFile(Path.Combine(_folder, "till.db"));

            // Each row of the inline VALUES list must get its own result: the NULL row stays null
            // and tea becomes TEA.
            var names = db.Run(cn => cn.Query<string>("SELECT upper(column1) FROM (VALUES (NULL), ('tea'))").ToList());
            // A large integer must come back as the same long, unrounded.
            long big = db.Run(cn => cn.ExecuteScalar<long>("SELECT 9007199254740993"));

            Assert.Equal(new[] { null, "TEA" }, names);
            Assert.Equal(9007199254740993L, big);
        }
    }
}
