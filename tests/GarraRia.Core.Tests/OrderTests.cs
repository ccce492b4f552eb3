/*
 * Exercises the order service through a TestStore. Carts are submitted as NewOrderLine lists, and
 * dine-in tables change status as orders open and close. Voids, cancels and searches are checked
 * against the stored order. Send, Table and Waiter are shared helpers that PaymentTests,
 * PrintingTests and ReportTests import statically, so all three rely on how they behave. Each test
 * builds its own TestStore and disposes it, so no state carries from one test to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarraRia.Core.Models;
using GarraRia.Core.Services;
using Xunit;

namespace GarraRia.Core.Tests
{
    public class OrderTests
    {
        /// <summary>As OrderPage.Send submits the cart: item codes of the casual template, 101 = Garlic Bread 5.00, 201 = Spaghetti 14.00.</summary>
        internal static Order Send(TestStore s, string tableId, params (string Code, int Qty)[] cart)
            => s.Services.Orders.Submit(tableId, cart.Select(c => new NewOrderLine
            {
                ItemId = s.Services.Menu.ItemByCode(c.Code).Id, Quantity = c.Qty, OptionIds = new List<string>(),
            }).ToList(), "", s.Owner).Order;

        /// <summary>
        /// Single throws if no table, or more than one table, has that number, so a wrong number
        /// fails the test instead of picking some table.
        /// </summary>
        internal static DiningTable Table(TestStore s, string number) => s.Services.Tables.All().Single(t => t.TableNumber == number);

        /// <summary>
        /// Each call saves a new user with the Waiter role; the tests pass this user as the actor
        /// wherever a non-manager must be refused.
        /// </summary>
        internal static User Waiter(TestStore s)
        {
            var w = new User { Username = "waiter", DisplayName = "Wally", Role = UserRole.Waiter };
            s.Services.Users.Save(w, "waiter-pass");
            return w;
        }

        [Fact]
        public void Submit_OpensTheTableAndASecondRoundAddsToItsOrder_TakeoutHasNoTable()
        {
            using var s = new TestStore();
            var table = Table(s, "3");

            // Round 1 is two Garlic Bread at 5.00 on table 3, which opens a confirmed dine-in
            // order.
            var first = Send(s, table.Id, ("101", 2));
            // A second submit to the same table appends to its open order rather than making a new
            // one; this line sets no Quantity, yet the 24.00 subtotal below (2 × 5.00 + 14.00)
            // shows it counts as one Spaghetti.
            var second = s.Services.Orders.Submit(table.Id, new[] { new NewOrderLine { ItemId = s.Services.Menu.ItemByCode("201").Id } }, "no salt", s.Owner);
            // A null table id makes a takeout order.
            var takeout = Send(s, null, ("201", 1));

            Assert.Equal(("DINE_IN", "CONFIRMED", "3"), (first.OrderType, first.Status, first.TableNumber));
            Assert.Equal("ACTIVE", Table(s, "3").Status);
            Assert.True(second.IsAppended);
            Assert.Equal(2, second.Round);
            Assert.Equal(first.Id, second.Order.Id);
            Assert.Equal(new[] { 1, 2 }, second.Order.Items.Select(i => i.SubmissionRound));
            // A 24.00 subtotal plus 2.40 tax, which is 10 percent, gives 26.40.
            Assert.Equal((24m, 2.40m, 26.40m), (second.Order.Subtotal, second.Order.TaxAmount, second.Order.TotalAmount));
            Assert.Equal(("TAKEOUT", null), (takeout.OrderType, takeout.TableId));
            Assert.NotEqual(first.OrderNumber, takeout.OrderNumber);
            // One Spaghetti from round 2 plus one from the takeout order makes two sold.
            Assert.Equal(2, s.Services.Menu.ItemByCode("201").TotalSold);

            // An empty cart is refused even for a table that already has an open order.
            var ex = Assert.Throws<BusinessException>(() => s.Services.Orders.Submit(table.Id, new List<NewOrderLine>(), null, s.Owner));
            Assert.Equal("Error.OrderEmpty", ex.Message);
        }

        [Fact]
        public void Submit_PricesTheChosenModifiersBackfillsARequiredDefaultAndRefusesASoldOutItem()
        {
            using var s = new TestStore();
            // Size is required and Regular is its default, so a cart that picks only Cheese still
            // gets Regular filled in at no charge.
            var size = new ModifierGroup { Name = "Size", IsRequired = true, Options = {
                new ModifierOption { Name = "Regular", IsDefault = true }, new ModifierOption { Name = "Large", PriceAdjustment = 3m } } };
            var extra = new ModifierGroup { Name = "Extra", SelectionType = "MULTIPLE", Options = { new ModifierOption { Name = "Cheese", PriceAdjustment = 1.25m } } };
            s.Services.Menu.SaveModifierGroup(size);
            s.Services.Menu.SaveModifierGroup(extra);
            var pasta = s.Services.Menu.ItemByCode("201");
            // Attaching both groups to Spaghetti is what makes their options apply to it.
            s.Services.Menu.SaveItem(pasta, new[] { size.Id, extra.Id });

            // Quantity 2 with only Cheese picked: 14.00 + 1.25 = 15.25 each, 30.50 for the line,
            // and Regular is added to the modifier text.
            var line = s.Services.Orders.Submit(null, new[] { new NewOrderLine { ItemId = pasta.Id, Quantity = 2, OptionIds = { extra.Options[0].Id } } }, null, s.Owner).Order.Items.Single();

            Assert.Equal((15.25m, 1.25m, 30.50m, "Cheese, Regular"), (line.UnitPrice, line.ModifiersPrice, line.LineTotal, line.ModifierText));
            // Once the item is marked unavailable, the same submit is refused.
            s.Services.Menu.SetItemAvailable(pasta.Id, false);
            Assert.Equal("Error.ItemUnavailable", Assert.Throws<BusinessException>(() => Send(s, null, ("201", 1))).Message);
        }

        [Fact]
        public void VoidItem_NeedsAManagerAndRecomputes_VoidingTheLastLineCancelsAndFreesTheTable()
        {
            using var s = new TestStore();
            // Table 1 gets a 24.00 subtotal: 2 × 5.00 + 14.00.
            var order = Send(s, Table(s, "1").Id, ("101", 2), ("201", 1));

            var ex = Assert.Throws<BusinessException>(() => s.Services.Orders.VoidItem(order.Items[0].Id, Waiter(s)));
            Assert.Equal("Error.ManagerRequired", ex.Message);

            // Voiding the bread leaves 14.00, or 15.40 with tax, and the order stays confirmed.
            var after = s.Services.Orders.VoidItem(order.Items[0].Id, s.Owner);
            Assert.Equal((14m, 15.40m, "CONFIRMED"), (after.Subtotal, after.TotalAmount, after.Status));
            Assert.Equal(1, after.ItemCount);

            // Voiding the last live line cancels the order, brings its total to zero and frees the
            // table.
            after = s.Services.Orders.VoidItem(order.Items[1].Id, s.Owner);
            Assert.Equal(("CANCELLED", 0m), (after.Status, after.TotalAmount));
            Assert.Equal("AVAILABLE", Table(s, "1").Status);
        }

        [Fact]
        public void Cancel_ClosesTheOrderAndFreesTheTable()
        {
            using var s = new TestStore();
            var order = Send(s, Table(s, "2").Id, ("101", 1));

            // The second argument is the cancel reason; here none is given.
            s.Services.Orders.Cancel(order.Id, null, s.Owner);

            var cancelled = s.Services.Orders.Get(order.Id);
            Assert.Equal(("CANCELLED", "Owner"), (cancelled.Status, cancelled.CancelledBy));
            Assert.Equal("AVAILABLE", Table(s, "2").Status);
            Assert.Null(s.Services.Orders.OpenOrderOfTable(Table(s, "2").Id));
            // An order that is already cancelled cannot be cancelled again.
            Assert.Equal("Error.OrderClosed", Assert.Throws<BusinessException>(() => s.Services.Orders.Cancel(order.Id, null, s.Owner)).Message);
        }

        [Fact]
        public void Search_FiltersByStatusPeriodAndText()
        {
            using var s = new TestStore();
            // One open dine-in order and one cancelled takeout order, both created today.
            var open = Send(s, Table(s, "7").Id, ("101", 1));
            var cancelled = Send(s, null, ("101", 1));
            s.Services.Orders.Cancel(cancelled.Id, null, s.Owner);

            // As OrdersPage.Load builds it for today.
            List<string> Find(string status, string text = null, int days = 0) => s.Services.Orders.Search(new OrderFilter
            {
                Status = status, From = DateTime.Today.AddDays(days), To = DateTime.Today.AddDays(days + 1), Search = text,
                IncludeOpen = status == "ALL" || status == "LIVE",
            }).Select(o => o.Id).ToList();

            // The later order, the cancelled takeout, comes back first.
            Assert.Equal(new[] { cancelled.Id, open.Id }, Find("ALL"));
            Assert.Equal(new[] { open.Id }, Find("LIVE"));
            Assert.Equal(new[] { cancelled.Id }, Find("CANCELLED"));
            // Searching by display number narrows the result to that one order.
            Assert.Equal(new[] { cancelled.Id }, Find("ALL", cancelled.DisplayNumber));
            // Yesterday's window holds no closed orders.
            Assert.Empty(Find("CANCELLED", days: -1));
            Assert.Equal(new[] { open.Id }, Find("ALL", days: -1));   // a live order shows in any period
        }
    }
}
