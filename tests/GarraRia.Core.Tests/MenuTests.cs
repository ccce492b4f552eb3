/*
 * Tests the menu service on seeded and blank test stores: category codes, ordering and deletion,
 * item codes and modifier links as the order screen reads them, sold-out and deleted items against
 * orders, and modifier groups whose option list is replaced as a whole. SaveSizeGroup builds a
 * required two-option group in the shape the group dialog sends. Failures are checked by the text
 * key in the BusinessException's Message.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using GarraRia.Core.Models;
using GarraRia.Core.Services;
using Xunit;

namespace GarraRia.Core.Tests
{
    public class MenuTests
    {
        private static string Error(System.Action job) => Assert.Throws<BusinessException>(job).Message;

        /// <summary>
        /// The options carry no id, and take the group's id before the group itself is saved, so
        /// SaveModifierGroup has to assign ids and link them. IsRequired later shows up as
        /// MinSelections 1.
        /// </summary>
        private static ModifierGroup SaveSizeGroup(MenuService menu)
        {
            // As ModifierGroupDialog builds it: options it has not saved yet carry no id.
            var group = new ModifierGroup { Name = "Size", IsRequired = true };
            group.Options = new List<ModifierOption>
            {
                new ModifierOption { Id = null, GroupId = group.Id, Name = "Small", IsDefault = true },
                new ModifierOption { Id = null, GroupId = group.Id, Name = "Large", PriceAdjustment = 1.5m },
            };
            menu.SaveModifierGroup(group);
            return group;
        }

        [Fact]
        public void Categories_SaveReorderAndDelete_LeavingTheirItemsUncategorised()
        {
            using var s = new TestStore("casual");
            var menu = s.Services.Menu;
            var first = menu.Categories().First();
            // The number of items in the first seeded category, compared again after that category
            // is deleted.
            int items = menu.Items(null, first.Id).Count;

            // The name is padded with spaces; the saved category is expected trimmed and placed
            // last.
            var drinks = new Category { DefaultName = " Drinks ", Code = "9", IconName = "coffee" };
            menu.SaveCategory(drinks);
            Assert.Equal("Drinks", menu.Categories().Last().DefaultName);
            Assert.Equal("Error.CategoryCodeExists", Error(() => menu.SaveCategory(new Category { DefaultName = "Tea", Code = "9" })));
            // A second category with code 9 is refused, and 9x is refused as an invalid code.
            Assert.Equal("Error.CodeInvalid", Error(() => menu.SaveCategory(new Category { DefaultName = "Tea", Code = "9x" })));

            // Moving by -1 swaps it with the one before, so from last place it becomes second to
            // last.
            menu.MoveCategory(drinks.Id, -1);
            var order = menu.Categories().Select(c => c.Id).ToList();
            Assert.Equal(drinks.Id, order[order.Count - 2]);

            // The category is then gone even from Categories(true), and Items(null, "") counts as
            // many items as it held.
            menu.DeleteCategory(first.Id);
            Assert.DoesNotContain(first.Id, menu.Categories(true).Select(c => c.Id));
            Assert.Equal(items, menu.Items(null, "").Count);
        }

        [Fact]
        public void Item_SavedWithCodeAndModifierGroups_ReachesTheOrderScreen()
        {
            using var s = new TestStore("blank");
            var menu = s.Services.Menu;
            var cat = new Category { DefaultName = "Coffee", Code = "3" };
            menu.SaveCategory(cat);
            var size = SaveSizeGroup(menu);

            // With category code 3 and no items in it yet, the suggested code is 301; once that is
            // saved, the next suggestion is 302.
            var latte = new Item { DefaultName = "Latte", CategoryId = cat.Id, BasePrice = 3.2m, Code = menu.SuggestItemCode(cat.Id) };
            menu.SaveItem(latte, new[] { size.Id });

            Assert.Equal("301", latte.Code);
            Assert.Equal("302", menu.SuggestItemCode(cat.Id));
            // The lookup by code returns the item with its category name, a HasModifiers flag from
            // the linked group, and its price.
            var found = Assert.Single(menu.Items("301", null, true));
            Assert.Equal((latte.Id, "Coffee", true, 3.2m), (found.Id, found.CategoryName, found.HasModifiers, found.BasePrice));
            Assert.Equal(new[] { size.Id }, menu.ItemGroupIds(latte.Id));
            // The options come back in the order they were saved.
            Assert.Equal(new[] { "Small", "Large" }, Assert.Single(menu.ModifierGroupsForItem(latte.Id)).Options.Select(o => o.Name));
            Assert.Equal("Error.ItemCodeExists", Error(() => menu.SaveItem(new Item { DefaultName = "Mocha", Code = "301" })));
            Assert.Equal("Error.PriceInvalid", Error(() => menu.SaveItem(new Item { DefaultName = "Mocha", BasePrice = -1m })));
        }

        [Fact]
        public void SoldOutItem_CannotBeOrdered_AndADeletedItemLeavesItsSoldLines()
        {
            using var s = new TestStore("casual");
            var menu = s.Services.Menu;
            var item = menu.Items().First();
            // Two of the item are sold before it is marked sold out and then deleted.
            var sold = s.Services.Orders.Submit(null, new[] { new NewOrderLine { ItemId = item.Id, Quantity = 2 } }, null, s.Owner).Order;

            menu.SetItemAvailable(item.Id, false);
            Assert.False(menu.GetItem(item.Id).IsAvailable);
            Assert.Equal("Error.ItemUnavailable", Error(() => s.Services.Orders.Submit(null, new[] { new NewOrderLine { ItemId = item.Id } }, null, s.Owner)));

            menu.DeleteItem(item.Id);
            Assert.Null(menu.GetItem(item.Id));
            var line = Assert.Single(s.Services.Orders.Get(sold.Id).Items);
            // The sold line keeps its name and quantity but loses its item id once the item is
            // deleted.
            Assert.Equal((item.DefaultName, (string)null, 2), (line.ItemName, line.ItemId, line.Quantity));
        }

        [Fact]
        public void ModifierGroup_SaveEditAndDelete_WithItsOptions()
        {
            using var s = new TestStore("casual");
            var menu = s.Services.Menu;
            Assert.Equal("Error.ModifierOptionRequired", Error(() => menu.SaveModifierGroup(new ModifierGroup { Name = "Empty" })));
            var size = SaveSizeGroup(menu);
            var item = menu.Items().First();
            menu.SaveItem(item, new[] { size.Id });
            // The required group reports a minimum of one selection.
            Assert.Equal(1, menu.ModifierGroups().Single().MinSelections);

            // The dialog saves the options it shows: one kept, one dropped, one added.
            size.Options = new List<ModifierOption> { size.Options[1], new ModifierOption { Id = null, Name = "Medium", PriceAdjustment = 0.75m } };
            // Saving replaces the whole option set: Small is removed, Large kept, and Medium added
            // with its price.
            menu.SaveModifierGroup(size);
            Assert.Equal(new[] { ("Large", 1.5m), ("Medium", 0.75m) }, menu.ModifierGroups().Single().Options.Select(o => (o.Name, o.PriceAdjustment)));

            menu.DeleteModifierGroup(size.Id);
            Assert.Empty(menu.ModifierGroups());
            Assert.Empty(menu.ItemGroupIds(item.Id));
            // Deleting the group also clears its item links and every one of its options.
            Assert.Equal(0, s.Db.Run(cn => cn.ExecuteScalar<int>("SELECT COUNT(*) FROM modifier_options")));
        }
    }
}
