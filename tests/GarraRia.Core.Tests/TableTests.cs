/*
 * Covers the floor plan through the table service. It adds and saves tables with unique numbers,
 * reserves and releases a table with each change logged, and resets a table whose bill is still
 * open. The reset test follows one order from a waiter's submission to its cancellation. It then
 * deletes the table to show that the order keeps its table number.
 */
using System.Linq;
using Dapper;
using GarraRia.Core.Models;
using GarraRia.Core.Services;
using Xunit;

namespace GarraRia.Core.Tests
{
    public class TableTests
    {
        private static string Error(System.Action job) => Assert.Throws<BusinessException>(job).Message;

        [Fact]
        public void Tables_AddSeveralAndSave_KeepNumbersUnique()
        {
            // The blank template with tableCount 2 gives tables "1" and "2", in the Indoor area.
            using var s = new TestStore("blank", tableCount: 2);
            var tables = s.Services.Tables;

            Assert.Equal(2, tables.AddRange(2, 3, 6, "Terrace", "square"));     // 2 exists, 3 and 4 are new
            Assert.Equal(new[] { "1", "2", "3", "4" }, tables.All().Select(t => t.TableNumber));
            Assert.Equal(new[] { "Indoor", "Terrace" }, tables.Areas());

            var bar = new DiningTable { TableNumber = " B1 ", DisplayName = "Bar", Capacity = 2, Local = "Bar", TableShape = "bar" };
            // The padded number " B1 " is stored trimmed, and the second Save updates the same row
            // through the Id the first one assigned.
            tables.Save(bar);
            bar.Capacity = 3; bar.TableShape = "rect";
            tables.Save(bar);
            var saved = tables.Get(bar.Id);
            Assert.Equal(("B1", 3, "square", "AVAILABLE"), (saved.TableNumber, saved.Capacity, saved.TableShape, saved.Status));
            // Saving also gives the table a QR code token.
            Assert.StartsWith("ZE", saved.QrCodeToken);

            // "3" already exists from AddRange, so a new table with that number is refused; a
            // capacity of 0 is refused on its own.
            Assert.Equal("Error.TableNumberExists", Error(() => tables.Save(new DiningTable { TableNumber = "3" })));
            Assert.Equal("Error.CapacityInvalid", Error(() => tables.Save(new DiningTable { TableNumber = "9", Capacity = 0 })));
            tables.Delete(bar.Id);
            Assert.Null(tables.Get(bar.Id));
        }

        [Fact]
        public void ReserveAndRelease_AreLogged_AndAReservedTableTakesNoOrder()
        {
            using var s = new TestStore("casual");
            var table = s.Services.Tables.All().First();
            var item = s.Services.Menu.Items().First();

            Assert.Equal("RESERVED", s.Services.Tables.ToggleReserved(table.Id, s.Owner));
            Assert.Equal("Error.TableReserved", Error(() => s.Services.Orders.Submit(table.Id, new[] { new NewOrderLine { ItemId = item.Id } }, null, s.Owner)));
            Assert.Equal("AVAILABLE", s.Services.Tables.ToggleReserved(table.Id, s.Owner));
            // Operations are read back in insertion order: one RESERVE, then one RELEASE.
            Assert.Equal(new[] { "RESERVE", "RELEASE" }, s.Db.Run(cn => cn.Query<string>(
                "SELECT operation_type FROM table_operations_log WHERE table_id = @Id ORDER BY rowid", table)));
        }

        [Fact]
        public void Reset_OfATableWithAnOpenBill_NeedsAManager_CancelsTheBillAndFreesTheTable()
        {
            using var s = new TestStore("casual");
            var table = s.Services.Tables.All().First();
            var item = s.Services.Menu.Items().First();
            var waiter = new User { Username = "amy", Role = UserRole.Waiter };
            s.Services.Users.Save(waiter, "pass", null);
            // A waiter submits the order, so the manager check on Reset is tested against a real
            // non-manager operator.
            var order = s.Services.Orders.Submit(table.Id, new[] { new NewOrderLine { ItemId = item.Id } }, null, waiter).Order;

            Assert.True(s.Services.Tables.HasOpenBill(table.Id));
            Assert.Equal("ACTIVE", s.Services.Tables.Get(table.Id).Status);
            // An open bill blocks reserving and deleting the table, and the waiter also cannot
            // reset it.
            Assert.Equal("Error.TableInUse", Error(() => s.Services.Tables.ToggleReserved(table.Id, waiter)));
            Assert.Equal("Error.TableInUse", Error(() => s.Services.Tables.Delete(table.Id)));
            Assert.Equal("Error.ManagerRequired", Error(() => s.Services.Tables.Reset(table.Id, waiter)));

            s.Services.Tables.Reset(table.Id, s.Owner);

            var after = s.Services.Tables.Get(table.Id);
            // Reset clears the session and open-order links as well as the status.
            Assert.Equal(("AVAILABLE", (string)null, (string)null), (after.Status, after.CurrentSessionId, after.OpenOrderId));
            Assert.False(s.Services.Tables.HasOpenBill(table.Id));
            // CancelledBy records the display name of the user who reset the table.
            Assert.Equal(("CANCELLED", "Owner"), (s.Services.Orders.Get(order.Id).Status, s.Services.Orders.Get(order.Id).CancelledBy));
            // The session row is removed, not just closed.
            Assert.Equal(0, s.Db.Run(cn => cn.ExecuteScalar<int>("SELECT COUNT(*) FROM table_sessions")));

            s.Services.Tables.Delete(table.Id);                 // its history stays
            // After deletion the order loses its TableId but keeps the table number as text.
            Assert.Equal((null, table.TableNumber), (s.Services.Orders.Get(order.Id).TableId, s.Services.Orders.Get(order.Id).TableNumber));
        }
    }
}
