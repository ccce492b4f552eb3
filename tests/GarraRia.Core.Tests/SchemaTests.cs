/*
 * Checks the database layer and the setup templates against a throwaway SQLite file. A new file
 * must migrate to schema version 1 with every listed table, and a file stamped with a newer
 * migration must be refused. The template list must cover the nine restaurant types the setup
 * window offers. Each test works in its own temp folder, which Dispose removes.
 */
using System;
using System.IO;
using System.Linq;
using Dapper;
using GarraRia.Core.Data;
using GarraRia.Core.Services;
using Xunit;

namespace GarraRia.Core.Tests
{
    public class SchemaTests : IDisposable
    {
        /// <summary>
        /// A new Guid per instance keeps tests from sharing a folder, and xUnit builds one instance
        /// per test, so each test gets its own.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "garraria-schema-" + Guid.NewGuid().ToString("N"));
        private string DbFile => Path.Combine(_folder, "test.db");

        public void Dispose()
        {
            // An IOException, such as one from a file still held open, is swallowed so cleanup
            // never fails a test that passed.
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        [Fact]
        public void CreateFile_MigratesANewFileToVersion1WithEveryTable()
        {
            Database.CreateFile(DbFile);

            using var db = Database.ForSqliteFile(DbFile);
            var tables = db.Run(cn => cn.Query<string>("SELECT name FROM sqlite_master WHERE type = 'table'").ToList());
            foreach (var t in new[] {
                "merchants", "app_settings", "users", "categories", "items", "modifier_groups", "modifier_options",
                "item_modifier_groups", "tables", "table_sessions", "table_operations_log", "members", "orders",
                "order_items", "payments", "split_bill_references", "card_charges", "printers", "kitchen_prints",
                "merchant_order_sequences", "member_point_log" })
                Assert.Contains(t, tables);
            Assert.Equal(1, db.Run(cn => cn.ExecuteScalar<int>("SELECT MAX(version) FROM schema_migrations")));
            Assert.Equal(1, db.SchemaVersion);
        }

        [Fact]
        public void Migrate_RefusesAFileWithANewerSchema()
        {
            Database.CreateFile(DbFile);
            using var db = Database.ForSqliteFile(DbFile);
            // Stamping a migration one above the code's SchemaVersion makes the file look as if a
            // newer build had written it.
            db.Run(cn => cn.Execute("INSERT INTO schema_migrations (version, name, applied_at) VALUES (@v, 'future.sql', '2030-01-01 00:00:00')",
                new { v = db.SchemaVersion + 1 }));

            // The exception carries the version it read from schema_migrations, here SchemaVersion
            // + 1.
            var ex = Assert.Throws<DatabaseTooNewException>(() => db.Migrate(Path.Combine(_folder, "backups")));
            Assert.Equal(db.SchemaVersion + 1, ex.DatabaseVersion);
        }

        [Fact]
        public void Templates_OfferEveryRestaurantTypeOfTheSetupWindow()
        {
            var templates = SetupService.Templates();

            // Sorted ordinally so the check does not depend on the order in which Templates
            // returns them.
            Assert.Equal(new[] { "bbq", "blank", "casual", "diner", "fast_casual", "fine_dining", "pub", "qsr", "steakhouse" },
                templates.Select(t => t.RestaurantType).OrderBy(t => t, StringComparer.Ordinal));
            var blank = Assert.Single(templates, t => t.Id == SetupService.BlankTemplateId);
            Assert.Empty(blank.Categories);
            Assert.All(templates.Where(t => t != blank), t =>
            {
                Assert.NotEmpty(t.Tables);
                // The restaurant type is the failure message, so a failure names the template that
                // has no items or an item without a positive price.
                Assert.True(t.ItemCount > 0 && t.Categories.All(c => c.Items.All(i => i.Price > 0)), t.RestaurantType);
            });
        }
    }
}
