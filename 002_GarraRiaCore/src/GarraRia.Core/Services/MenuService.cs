/*
 * Manages the menu catalogue of categories, items and modifier groups with their options, reading
 * through Dapper queries and writing through the Crud helpers. Each save first validates and
 * normalizes the object in memory and stamps it with the merchant id from settings and the current
 * clock time. It then runs its uniqueness and existence checks and the insert or update inside one
 * transaction. New rows whose sort order is zero go after the current maximum. Item codes are
 * numeric strings of up to six digits, checked for uniqueness on save and suggested from the
 * category's own code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using GarraRia.Core.Data;
using GarraRia.Core.Models;

namespace GarraRia.Core.Services
{
    public class MenuService
    {
        readonly Database _db;
        readonly SettingsService _settings;

        /// <summary>
        /// Shared item query that callers extend with a WHERE clause; category_name is null for
        /// items without a category, and has_modifiers is 1 only when the item is linked to at
        /// least one active modifier group.
        /// </summary>
        const string ItemSelect =
            "SELECT i.*, c.default_name AS category_name, CASE WHEN EXISTS (SELECT 1 FROM item_modifier_groups g JOIN modifier_groups mg ON mg.id = g.modifier_group_id WHERE g.item_id = i.id AND mg.is_active = 1) THEN 1 ELSE 0 END AS has_modifiers FROM items i LEFT JOIN categories c ON c.id = i.category_id ";

        public MenuService(Database db, SettingsService settings)
        {
            _db = db;
            _settings = settings;
        }

        /// <summary>İşletme kimliği.</summary>
        string MerchantId => _settings.MerchantId ?? throw new BusinessException("Error.NotInitialized");

        // ---------------- Kategoriler ----------------

        /// <summary>Kategoriler, ürün sayılarıyla. Soft-delete'li kategoriler varsayılan gizli kalır.</summary>
        public List<Category> Categories(bool includeInactive = false)
        {
            // item_count counts every item in the category, active or not; the is_active filter
            // applies only to the categories themselves.
            return _db.Run(cn => cn.Query<Category>(
                "SELECT c.*, (SELECT COUNT(*) FROM items i WHERE i.category_id = c.id) AS item_count FROM categories c "
                + (includeInactive ? "" : "WHERE c.is_active = 1 ")
                + "ORDER BY c.sort_order, c.default_name").AsList());
        }

        /// <summary>
        /// Returns null for null or whitespace-only input, so an empty code is stored as no code
        /// rather than as an empty string.
        /// </summary>
        public static string NormalizeCode(string code)
        {
            code = (code ?? "").Trim();
            if (code.Length == 0) return null;
            // For example " 0042 " becomes "0042" with its leading zeros kept, while "1234567" or
            // "12a" throws.
            if (code.Length > 6 || !code.All(c => c >= '0' && c <= '9'))
                throw new BusinessException("Error.CodeInvalid");
            return code;
        }

        public void SaveCategory(Category category)
        {
            if (category.DefaultName.IsBlank()) throw new BusinessException("Error.NameRequired");
            category.Code = NormalizeCode(category.Code);
            category.DefaultName = category.DefaultName.Trim();
            category.MerchantId = MerchantId;
            category.UpdatedAt = Clock.Now;

            // The code check and the insert-or-update share one transaction, so the check sees the
            // same state the write goes into.
            _db.InTransaction((cn, tx) =>
            {
                // The id <> @Id condition lets an existing category keep its own code when it is
                // saved again.
                if (category.Code != null && cn.ExecuteScalar<long>(
                        "SELECT COUNT(*) FROM categories WHERE code = @Code AND id <> @Id", new { category.Code, category.Id }, tx) > 0)
                    throw new BusinessException("Error.CategoryCodeExists", category.Code);

                // Insert or update is decided by whether the caller-supplied Id already exists, so
                // a new category must arrive with its Id already set.
                if (cn.ExecuteScalar<long>("SELECT COUNT(*) FROM categories WHERE id = @Id", new { category.Id }, tx) == 0)
                {
                    // With categories at sort orders 1 to 4, a new one saved with 0 gets 5; an
                    // empty table yields 1.
                    if (category.SortOrder == 0)
                        category.SortOrder = (cn.ExecuteScalar<int?>("SELECT MAX(sort_order) FROM categories", null, tx) ?? 0) + 1;
                    Crud.Insert(cn, category, tx);
                }
                else
                    Crud.Update(cn, category, tx);
            });
        }

        public void DeleteCategory(string id) => _db.Run(cn => Crud.Delete<Category>(cn, id));

        /// <summary>Sıra numarası ile yer değiştirir; tüm kategorilere yeniden düzenli sıra verir.</summary>
        public void MoveCategory(string id, int direction)
        {
            _db.InTransaction((cn, tx) =>
            {
                // Inactive categories are included, so the renumbering below covers every row.
                var all = cn.Query<Category>("SELECT * FROM categories ORDER BY sort_order, default_name", null, tx).AsList();
                var index = all.FindIndex(c => c.Id == id);
                var target = index + direction;
                // An unknown id or a move past either end leaves all sort orders untouched.
                if (index < 0 || target < 0 || target >= all.Count) return;
                var moved = all[index];
                all.RemoveAt(index);
                all.Insert(target, moved);
                // Every category is renumbered from 1. For example, with order [A, B, C], moving C
                // with direction -1 gives target 1, so the list becomes [A, C, B] with orders 1,
                // 2, 3.
                for (var i = 0; i < all.Count; i++)
                    cn.Execute("UPDATE categories SET sort_order = @order WHERE id = @id", new { order = i + 1, id = all[i].Id }, tx);
            });
        }

        // ---------------- Ürünler ----------------

        public List<Item> Items(string search = null, string categoryId = null, bool onlyActive = false)
        {
            // WHERE 1 = 1 lets each optional filter below be appended uniformly with AND.
            var sql = ItemSelect + "WHERE 1 = 1 ";
            var p = new DynamicParameters();
            if (onlyActive) sql += "AND i.is_active = 1 ";
            // An empty string selects items without a category, while null applies no category
            // filter at all.
            if (categoryId == "") sql += "AND i.category_id IS NULL ";
            else if (categoryId != null) { sql += "AND i.category_id = @categoryId "; p.Add("categoryId", categoryId); }
            if (!search.IsBlank())
            {
                // All three LIKE tests read the pattern from ToLikePattern with '!' as the escape
                // character.
                sql += "AND (i.default_name LIKE @q ESCAPE '!' OR i.default_description LIKE @q ESCAPE '!' OR i.code LIKE @q ESCAPE '!') ";
                p.Add("q", search.ToLikePattern());
            }
            sql += "ORDER BY i.sort_order, i.default_name";
            return _db.Run(cn => cn.Query<Item>(sql, p).AsList());
        }

        public Item ItemByCode(string code)
        {
            // Only active items are found, so a deactivated item's code resolves to null.
            code = (code ?? "").Trim();
            return code.Length == 0 ? null : _db.Run(cn => cn.QueryFirstOrDefault<Item>(
                ItemSelect + "WHERE i.code = @code AND i.is_active = 1", new { code }));
        }

        /// <summary>Null = boşta kod kalmamış.</summary>
        public string SuggestItemCode(string categoryId) => _db.Run(cn => NextItemCode(cn, null, categoryId));

        /// <summary>
        /// Suggests the next free six-digit code. It starts after the highest numeric code in the
        /// category; an empty category starts in the block of its own code, and otherwise after the
        /// highest code of any item. Codes that do not parse as numbers count as 0.
        /// </summary>
        static string NextItemCode(IDbConnection cn, IDbTransaction tx, string categoryId)
        {
            var used = categoryId != null
                ? cn.Query<string>("SELECT code FROM items WHERE category_id = @categoryId AND code IS NOT NULL", new { categoryId }, tx).AsList()
                : new List<string>();
            // For a category whose items use "301" and "305", next is 306.
            var next = used.Select(c => long.TryParse(c, out var n) ? n : 0L).DefaultIfEmpty(0L).Max() + 1L;
            // If the category has no item codes yet and its own code is "3", the suggestion starts
            // at 301.
            if (used.Count == 0 && long.TryParse(categoryId == null ? null : cn.QueryFirstOrDefault<string>(
                        "SELECT code FROM categories WHERE id = @categoryId", new { categoryId }, tx), out var block) && block > 0)
                next = block * 100 + 1L;
            else if (used.Count == 0)
                next = cn.Query<string>("SELECT code FROM items WHERE code IS NOT NULL", null, tx).AsList()
                    .Select(x => long.TryParse(x, out var n) ? n : 0L).DefaultIfEmpty(0L).Max() + 1L;
            while (next <= 999999 && cn.ExecuteScalar<long>("SELECT COUNT(*) FROM items WHERE code = @code", new { code = next.ToString() }, tx) > 0) next++;
            // The loop above steps past codes already used anywhere; once 999999 is passed, null
            // is returned.
            return next <= 999999 ? next.ToString() : null;
        }

        public Item GetItem(string id) => _db.Run(cn => cn.QueryFirstOrDefault<Item>(ItemSelect + "WHERE i.id = @id", new { id }));

        /// <summary>
        /// The group ids come back in the order in which they were assigned to the item.
        /// </summary>
        public List<string> ItemGroupIds(string itemId) => _db.Run(cn => cn.Query<string>(
            "SELECT modifier_group_id FROM item_modifier_groups WHERE item_id = @itemId ORDER BY sort_order", new { itemId }).AsList());

        /// <param name="modifierGroupIds">null ise ürünün grup atamaları değiştirilmez.</param>
        public void SaveItem(Item item, IEnumerable<string> modifierGroupIds = null)
        {
            // BasePrice must lie between 0 and 99999999 inclusive.
            if (item.DefaultName.IsBlank()) throw new BusinessException("Error.NameRequired");
            if (item.BasePrice < 0 || item.BasePrice > 99999999m) throw new BusinessException("Error.PriceInvalid");
            item.DefaultName = item.DefaultName.Trim();
            item.DefaultDescription = item.DefaultDescription.NullIfBlank();
            item.Code = NormalizeCode(item.Code);
            item.MerchantId = MerchantId;
            item.UpdatedAt = Clock.Now;

            _db.InTransaction((cn, tx) =>
            {
                if (item.Code != null && cn.ExecuteScalar<long>(
                        "SELECT COUNT(*) FROM items WHERE code = @Code AND id <> @Id", new { item.Code, item.Id }, tx) > 0)
                    throw new BusinessException("Error.ItemCodeExists", item.Code);
                // Unlike categories, the update branch is checked first, but the rule is the same:
                // the caller supplies the Id.
                if (cn.ExecuteScalar<long>("SELECT COUNT(*) FROM items WHERE id = @Id", new { item.Id }, tx) > 0)
                    Crud.Update(cn, item, tx);
                else
                {
                    // "IS @c" also matches a null category, so uncategorized items are numbered
                    // among themselves.
                    if (item.SortOrder == 0)
                        item.SortOrder = (cn.ExecuteScalar<int?>("SELECT MAX(sort_order) FROM items WHERE category_id IS @c", new { c = item.CategoryId }, tx) ?? 0) + 1;
                    Crud.Insert(cn, item, tx);
                }
                // Passing null keeps the current links; an empty sequence removes them all.
                if (modifierGroupIds != null)
                {
                    // Existing links are deleted and rewritten, so the new list fully replaces the
                    // old one.
                    cn.Execute("DELETE FROM item_modifier_groups WHERE item_id = @Id", new { item.Id }, tx);
                    var order = 0;
                    // Distinct drops repeated group ids, keeping the first position of each;
                    // sort_order counts from 0.
                    foreach (var groupId in modifierGroupIds.Distinct())
                        cn.Execute("INSERT INTO item_modifier_groups (item_id, modifier_group_id, sort_order) VALUES (@itemId, @groupId, @order)",
                            new { itemId = item.Id, groupId, order = order++ }, tx);
                }
            });
        }

        public void DeleteItem(string id) => _db.Run(cn => Crud.Delete<Item>(cn, id));

        /// <summary>
        /// Availability and activity are separate flags, each with its own setter.
        /// </summary>
        public void SetItemAvailable(string id, bool available) => _db.Run(cn =>
            cn.Execute("UPDATE items SET is_available = @available, updated_at = @now WHERE id = @id", new { id, available, now = Clock.Now }));

        public void SetItemActive(string id, bool active) => _db.Run(cn =>
            cn.Execute("UPDATE items SET is_active = @active, updated_at = @now WHERE id = @id", new { id, active, now = Clock.Now }));

        // ---------------- Seçenek grupları ----------------

        public List<ModifierGroup> ModifierGroups(bool includeInactive = true) => _db.Run(cn => LoadGroups(cn, null, includeInactive));

        /// <summary>Sadece aktif grup ve seçenekler; ürüne atanma sırasına göre gelir.</summary>
        public List<ModifierGroup> ModifierGroupsForItem(string itemId) => _db.Run(cn =>
        {
            // The groups come already filtered to active ones and ordered by their assignment to
            // the item.
            var groups = LoadGroups(cn, itemId, false);
            foreach (var group in groups)
                group.Options = group.Options.Where(o => o.IsActive).ToList();
            // A group left with no active options is dropped, so callers never show an empty
            // choice.
            return groups.Where(g => g.Options.Count > 0).ToList();
        });

        static List<ModifierGroup> LoadGroups(IDbConnection cn, string itemId, bool includeInactive)
        {
            var sql = "SELECT mg.* FROM modifier_groups mg ";
            // The join limits the result to groups assigned to the item and supplies
            // img.sort_order for ordering.
            if (itemId != null) sql += "JOIN item_modifier_groups img ON img.modifier_group_id = mg.id AND img.item_id = @itemId ";
            sql += "WHERE 1 = 1 " + (includeInactive ? "" : "AND mg.is_active = 1 ");
            sql += itemId != null ? "ORDER BY img.sort_order, mg.name" : "ORDER BY mg.sort_order, mg.name";
            var groups = cn.Query<ModifierGroup>(sql, new { itemId }).AsList();
            // Returning early avoids the option query, including an IN over an empty id list.
            if (groups.Count == 0) return groups;
            // Without an item, every option is loaded at once; with one, Dapper expands @ids into
            // the list of group ids. In both cases options are bucketed by group id.
            var options = (itemId == null
                    ? cn.Query<ModifierOption>("SELECT * FROM modifier_options ORDER BY sort_order, name")
                    : cn.Query<ModifierOption>("SELECT * FROM modifier_options WHERE group_id IN @ids ORDER BY sort_order, name",
                        new { ids = groups.Select(g => g.Id).ToList() }))
                .AsList().GroupBy(o => o.GroupId).ToDictionary(g => g.Key, g => g.ToList());
            // A group with no stored options gets an empty list rather than null.
            foreach (var group in groups)
                group.Options = options.TryGetValue(group.Id, out var list) ? list : new List<ModifierOption>();
            return groups;
        }

        public void SaveModifierGroup(ModifierGroup group)
        {
            if (group.Name.IsBlank()) throw new BusinessException("Error.NameRequired");
            // Options with blank names are discarded before validation, so a group whose options
            // are all blank is rejected.
            var options = (group.Options ?? new List<ModifierOption>()).Where(o => !o.Name.IsBlank()).ToList();
            if (options.Count == 0) throw new BusinessException("Error.ModifierOptionRequired");
            group.Name = group.Name.Trim();
            group.MerchantId = MerchantId;
            group.UpdatedAt = Clock.Now;
            // Any value other than "MULTIPLE" is coerced to "SINGLE".
            if (group.SelectionType != "MULTIPLE") group.SelectionType = "SINGLE";
            // A required group with MinSelections 0 is raised to 1, while an optional SINGLE group
            // with MinSelections 2 drops to 0; an optional MULTIPLE group keeps its minimum.
            if (group.IsRequired && group.MinSelections < 1) group.MinSelections = 1;
            if (!group.IsRequired && group.MinSelections > 0 && group.SelectionType == "SINGLE")
                group.MinSelections = 0;

            _db.InTransaction((cn, tx) =>
            {
                if (cn.ExecuteScalar<long>("SELECT COUNT(*) FROM modifier_groups WHERE id = @Id", new { group.Id }, tx) > 0)
                    Crud.Update(cn, group, tx);
                else
                {
                    if (group.SortOrder == 0)
                        group.SortOrder = (cn.ExecuteScalar<int?>("SELECT MAX(sort_order) FROM modifier_groups", null, tx) ?? 0) + 1;
                    Crud.Insert(cn, group, tx);
                }
                // These ids are the options the group keeps; every other option row of the group
                // is deleted further down.
                var keptIds = new List<string>();
                var order = 0;
                foreach (var option in options)
                {
                    if (option.Id.IsBlank()) option.Id = Ids.New();   // a row the dialog has just added
                    option.GroupId = group.Id;
                    option.Name = option.Name.Trim();
                    // Option sort orders are rewritten from 0 in the order the options were
                    // submitted.
                    option.SortOrder = order++;
                    option.UpdatedAt = Clock.Now;
                    keptIds.Add(option.Id);
                    if (cn.ExecuteScalar<long>("SELECT COUNT(*) FROM modifier_options WHERE id = @Id", new { option.Id }, tx) > 0)
                        Crud.Update(cn, option, tx);
                    else
                        Crud.Insert(cn, option, tx);
                }
                // Options that the saved list no longer contains are removed within the same
                // transaction.
                foreach (var remainingId in cn.Query<string>("SELECT id FROM modifier_options WHERE group_id = @Id", new { group.Id }, tx).AsList())
                    if (!keptIds.Contains(remainingId))
                        cn.Execute("DELETE FROM modifier_options WHERE id = @id", new { id = remainingId }, tx);
            });
        }

        public void DeleteModifierGroup(string id) => _db.Run(cn => Crud.Delete<ModifierGroup>(cn, id));

        /// <summary>
        /// Deactivating a group hides it from ModifierGroupsForItem and clears has_modifiers on
        /// items whose only linked groups are inactive.
        /// </summary>
        public void SetModifierGroupActive(string id, bool active) => _db.Run(cn =>
            cn.Execute("UPDATE modifier_groups SET is_active = @active, updated_at = @now WHERE id = @id", new { id, active, now = Clock.Now }));
    }
}
