/*
 * Builds each test's fixture in a fixed order. It creates a unique temp folder, opens a database
 * file inside it and migrates it to the current schema. It then joins the services with a
 * device.json in the same folder. When setUp is true, it runs first-run setup with one 10 percent
 * VAT tax; when setUp is false, Owner stays null. Dispose closes the database before removing the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarraRia.Core.Data;
using GarraRia.Core.Models;
using GarraRia.Core.Services;

namespace GarraRia.Core.Tests
{
    /// <summary>
    /// A fresh database file with the services joined as the app's AppHost joins them, set up
    /// through first-run setup from a template unless asked not to.
    /// </summary>
    public sealed class TestStore : IDisposable
    {
        public const string OwnerPassword = "owner-pass";

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "garraria-" + Guid.NewGuid().ToString("N"));
        public Database Db { get; }
        public RestaurantServices Services { get; }
        public User Owner { get; }

        public TestStore(string restaurantType = "casual", bool setUp = true, int tableCount = 0)
        {
            Directory.CreateDirectory(Folder);
            Db = Database.ForSqliteFile(Path.Combine(Folder, "elletor.restaurant.db"));
            // Migration backups go to a folder inside the temp folder, so Dispose removes them
            // too.
            Db.Migrate(Path.Combine(Folder, "backups"));
            Services = new RestaurantServices(Db, new DeviceSettingsStore(Path.Combine(Folder, "device.json")));
            if (setUp)
                Owner = Services.Setup.Initialize(new SetupRequest
                {
                    RestaurantName = "Test Bistro", OwnerUsername = "owner", OwnerName = "Owner", OwnerPassword = OwnerPassword,
                    TemplateId = SetupService.Templates().First(t => t.RestaurantType == restaurantType).Id,
                    TableCount = tableCount,
                    Taxes = new List<TaxItem> { new TaxItem { Name = "VAT", Value = 10m, Type = TaxItem.Percentage } },
                });
        }

        public void Dispose()
        {
            // The database is closed first so its file is released before the folder is deleted.
            Db.Dispose();
            // An IOException here is ignored so leftover files never fail a test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
