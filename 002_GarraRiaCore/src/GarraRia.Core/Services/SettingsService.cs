using System;
using System.Collections.Generic;
using Dapper;
using GarraRia.Core.Data;
using GarraRia.Core.Models;
using GarraRia.Core.Pricing;

namespace GarraRia.Core.Services
{
    /// <summary>
    /// The restaurant (the one merchants row) and its store settings. Both are read on every
    /// amount shown, so they are cached; only Reload and the Save methods go to the database.
    /// </summary>
    public class SettingsService
    {
        private readonly Database _db;

        public SettingsService(Database db)
        {
            _db = db;
            Reload();
        }

        /// <summary>Null until first-run setup has created the restaurant.</summary>
        public Merchant Merchant { get; private set; }

        /// <summary>Never null. A live object: change it, then pass it to <see cref="SaveStore"/>.</summary>
        public StoreSettings Store { get; private set; } = StoreSettings.Normalize(null);

        public string MerchantId => Merchant?.Id;
        public bool IsInitialized => Merchant != null;
        public string RestaurantName => Merchant?.Name;
        public List<TaxItem> Taxes => Merchant?.TaxList ?? new List<TaxItem>();
        public string CurrencySymbol => Money.SymbolOf(Merchant?.CurrencyCode);

        public void Reload()
        {
            Merchant = _db.Run(cn => cn.QueryFirstOrDefault<Merchant>("SELECT * FROM merchants LIMIT 1"));
            string json = _db.Run(cn => cn.QueryFirstOrDefault<string>(
                "SELECT value FROM app_settings WHERE key = @key", new { key = StoreSettings.Key }));
            StoreSettings store;
            try { store = Json.Deserialize<StoreSettings>(json); }
            catch (Exception) { store = null; }
            Store = StoreSettings.Normalize(store);
        }

        public void SaveStore(StoreSettings settings)
        {
            settings = StoreSettings.Normalize(settings);
            _db.Run(cn => cn.Execute(
                "INSERT INTO app_settings (key, value, updated_at) VALUES (@key, @value, @now) " +
                "ON CONFLICT (key) DO UPDATE SET value = excluded.value, updated_at = excluded.updated_at",
                new { key = StoreSettings.Key, value = Json.Serialize(settings), now = Clock.Now }));
            Store = settings;
        }

        public void SaveMerchant(Merchant merchant)
        {
            if (merchant.Name.IsBlank()) throw new BusinessException("Error.NameRequired");
            merchant.Name = merchant.Name.Trim();
            merchant.UpdatedAt = Clock.Now;
            _db.Run(cn => Crud.Update(cn, merchant));
            Reload();
        }
    }
}
