/*
 * Creates the restaurant on first run, and can later wipe it back to a starting menu. Initialize
 * validates the request, inserts the merchant and reloads settings so the new merchant id is
 * visible. It then saves the owner and either applies a template or numbers plain tables from 1.
 * ApplyTemplate, shared with ResetStore, writes categories and items in one transaction and then
 * saves tables one by one. Templates come from a JSON file embedded in the assembly.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GarraRia.Core.Data;
using GarraRia.Core.Models;

namespace GarraRia.Core.Services {
    /// <summary>First run: the restaurant, its owner, and its first categories and items.</summary>
    public class SetupService {
        /// <summary>
        /// Returns an empty list instead of null when the resource is missing or its JSON yields no
        /// list, so callers can run FirstOrDefault on it directly.
        /// </summary>
        public static List<StoreTemplate> Templates() {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("GarraRia.Core.Data.Templates.store-templates.json")) {
                if (s == null) return new List<StoreTemplate>();
                using (var reader = new StreamReader(s))
                    return Json.Deserialize<StoreTemplates>(reader.ReadToEnd())?.Templates ?? new List<StoreTemplate>();
            }
        }

        /// <summary>A template's icon mapped onto our icon names; unknown icons pass through dash-cased.</summary>
        private static readonly Dictionary<string, string> IconMap = new Dictionary<string, string>
        {
            {"breakfast_dining", "croissant"}, {"cake", "cake"}, {"dinner_dining", "utensils-crossed"},
            {"fastfood", "pizza"}, {"local_cafe", "coffee"}, {"lunch_dining", "utensils"},
            {"outdoor_grill", "flame"}, {"restaurant", "utensils"}, {"sports_bar", "beer"},
            {"tapas", "cookie"}, {"fine_dining", "chef-hat"},
        };
        /// <summary>
        /// Categories cycle through these colours by sort order: the seventh gets index (7-1) % 6 =
        /// 0, which is the first colour again.
        /// </summary>
        private static readonly string[] Pastels = { "#FFF7ED", "#F0FDF4", "#FEFCE8", "#EFF6FF", "#F5F3FF", "#FEF2F2" };

        /// <summary>
        /// A blank icon falls back to the generic one, and an unmapped name such as local_bar comes
        /// back as local-bar.
        /// </summary>
        public static string MapIcon(string icon) {
            if (icon.IsBlank()) return "utensils-crossed";
            return IconMap.TryGetValue(icon, out string mapped) ? mapped : icon.Replace('_', '-');
        }

        public const string BlankTemplateId = "e1b10000-0000-4000-a000-000000000000";
        private readonly Database _db;
        private readonly SettingsService _settings;
        private readonly TableService _tables;
        private readonly UserService _users;

        public SetupService(Database db, SettingsService settings, TableService tables, UserService users) {
            _db = db; _settings = settings; _tables = tables; _users = users;
        }

        /// <summary>
        /// Throws before touching the database when the name is blank or a merchant already exists.
        /// </summary>
        public User Initialize(SetupRequest request) {
            if (request.RestaurantName.IsBlank()) throw new BusinessException("Error.NameRequired");
            if (_settings.IsInitialized) throw new BusinessException("Error.AlreadyInitialized");

            var now = Clock.Now;
            var merchant = new Merchant {
                Name = request.RestaurantName.Trim(),
                Slug = Slugify(request.RestaurantName),
                Address = request.Address.NullIfBlank(),
                Phone = request.Phone.NullIfBlank(),
                CurrencyCode = request.CurrencyCode.IsBlank() ? "USD" : request.CurrencyCode,
                DefaultLanguageCode = request.Language,
                SupportedLanguages = Json.Serialize(new List<string> { request.Language }),
                Timezone = TimeZoneInfo.Local.Id,
                OrderNumberType = "SEQUENTIAL",
                CreatedAt = now,
            };
            merchant.TaxList = request.Taxes ?? new List<TaxItem>();

            var owner = new User { Username = request.OwnerUsername, DisplayName = request.OwnerName, Role = UserRole.Admin };
            // These checks run after the objects are built but before any insert, so a username
            // under two characters after trimming, or an empty password, leaves nothing to undo.
            if ((request.OwnerUsername ?? "").Trim().Length < 2) throw new BusinessException("Error.UsernameRequired");
            if ((request.OwnerPassword ?? "").Length < 1) throw new BusinessException("Error.PasswordEmpty");

            _db.InTransaction((cn, tx) => Crud.Insert(cn, merchant, tx));
            // The reload must follow the insert, because ApplyTemplate reads the merchant id from
            // settings and throws Error.NotInitialized without it.
            _settings.Reload();

            try {
                _users.Save(owner, request.OwnerPassword, null, 1);
                // When no template's Id matches, plain tables are added starting at number 1.
                var template = Templates().FirstOrDefault(t => t.Id == request.TemplateId);
                if (template != null) ApplyTemplate(template, request.TableCount);
                else if (request.TableCount > 0) _tables.AddRange(1, request.TableCount, 4, "Indoor");
                _settings.SaveStore(new StoreSettings());
            } catch {
                // Leave no half-set-up restaurant behind if any step fails, so the wizard can be retried cleanly.
                _db.Run(cn => { cn.Execute("DELETE FROM users"); cn.Execute("DELETE FROM merchants"); });
                _settings.Reload();
                throw;
            }
            return owner;
        }

        /// <summary>
        /// Wipe the menu, floor and transaction history and start again from a template — same
        /// merchant and staff, so you can re-run onboarding after testing.
        /// </summary>
        public void ResetStore(string templateId, int tableCount) {
            // The template is looked up before anything is deleted, so an unknown id still wipes
            // the store and then adds only plain tables.
            var template = Templates().FirstOrDefault(t => t.Id == templateId);
            // The deletes run in one transaction in the listed order; merchants and users are not
            // listed, so the restaurant and its staff remain.
            _db.InTransaction((cn, tx) => {
                foreach (var sql in new[] {
                    "DELETE FROM split_bill_references", "DELETE FROM payments", "DELETE FROM orders",
                    "DELETE FROM merchant_order_sequences",
                    "DELETE FROM table_operations_log", "DELETE FROM table_sessions",
                    "DELETE FROM items", "DELETE FROM categories", "DELETE FROM modifier_groups", "DELETE FROM tables" })
                    cn.Execute(sql, transaction: tx);
            });
            if (template != null) ApplyTemplate(template, tableCount);
            else if (tableCount > 0) _tables.AddRange(1, tableCount, 4, "Indoor");
            // The update has no WHERE clause, so it sets every merchants row, and it runs only
            // when a template was found.
            if (template != null)
                _db.Run(cn => cn.Execute("UPDATE merchants SET restaurant_type = @type, updated_at = @now",
                    new { type = template.RestaurantType, now = Clock.Now }));
            _settings.Reload();
        }

        private void ApplyTemplate(StoreTemplate template, int extraTables) {
            // Needs a merchant already loaded in settings.
            string merchantId = _settings.MerchantId ?? throw new BusinessException("Error.NotInitialized");
            var now = Clock.Now;
            _db.InTransaction((cn, tx) => {
                int catOrder = 0;
                foreach (var tc in template.Categories) {
                    catOrder++;
                    var cat = new Category {
                        MerchantId = merchantId, DefaultName = tc.Name, IconName = MapIcon(tc.Icon),
                        SortOrder = catOrder, Code = catOrder.ToString(),
                        IconBackgroundColor = Pastels[(catOrder - 1) % Pastels.Length], CreatedAt = now, UpdatedAt = now,
                    };
                    Crud.Insert(cn, cat, tx);
                    int itemOrder = 0;
                    // Each item takes CategoryId from cat after its insert, and its code is
                    // category*100+position, so category 2, item 5 gives 205. SortOrder is set
                    // before Code, so item 99 gets 199 while item 100 and later items get no code,
                    // because they would run into the next category's range.
                    foreach (var ti in tc.Items)
                        Crud.Insert(cn, new Item {
                            MerchantId = merchantId, CategoryId = cat.Id, DefaultName = ti.Name,
                            DefaultDescription = ti.Description, BasePrice = ti.Price,
                            SortOrder = ++itemOrder, CreatedAt = now, UpdatedAt = now,
                            Code = itemOrder < 100 ? (catOrder * 100 + itemOrder).ToString() : null,
                        }, tx);
                }
            });

            // A repeated table number is skipped after its first use, and a capacity of zero or
            // below becomes 4. These saves run outside the category transaction.
            var seen = new HashSet<string>();
            foreach (var tt in template.Tables)
                if (seen.Add(tt.Number))
                    _tables.Save(new DiningTable { TableNumber = tt.Number, Capacity = tt.Capacity <= 0 ? 4 : tt.Capacity, Local = tt.Area });

            if (extraTables > 0) {
                // Non-numeric table numbers count as 0, and no tables gives 1. With tables 1, 2
                // and Bar, the next number is 3.
                int next = _tables.All(true).Select(t => int.TryParse(t.TableNumber, out int n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
                _tables.AddRange(next, extraTables, 4, "Indoor");
            }
        }

        /// <summary>
        /// Any character that is not an ASCII letter or digit becomes a dash, so Café Rio! gives
        /// caf--rio-, then caf-rio, then caf-rio-&lt;unix seconds&gt;. A name made only of symbols
        /// falls back to restaurant.
        /// </summary>
        private static string Slugify(string name) {
            string slug = new string((name ?? "").ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) && c < 128 ? c : '-').ToArray()).Trim('-');
            while (slug.Contains("--")) slug = slug.Replace("--", "-");
            return (slug.Length == 0 ? "restaurant" : slug) + "-" + DateTimeOffset.Now.ToUnixTimeSeconds();
        }
    }
}
