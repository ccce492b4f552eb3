/*
 * Checks the sales report and dashboard figures against orders built in one TestStore. Pay calls
 * Pay without ValidatePay and sets IsSplit whenever more than one line is given, so one call can
 * settle an order with mixed methods. The expected sums below trace Garlic Bread at 5.00 and
 * Spaghetti at 14.00 with 10 percent tax.
 */
using System;
using System.Linq;
using GarraRia.Core.Models;
using GarraRia.Core.Services;
using Xunit;
using static GarraRia.Core.Tests.OrderTests;

namespace GarraRia.Core.Tests
{
    public class ReportTests
    {
        private static Order Pay(TestStore s, Order o, params PaymentLine[] lines)
            => s.Services.Orders.Pay(o.Id, new PayRequest { IsSplit = lines.Length > 1, Lines = lines.ToList() }, s.Owner);

        [Fact]
        public void Sales_SumsThePaidOrdersOfThePeriodWithCancelledAndRefundedApart()
        {
            using var s = new TestStore();
            var a = Send(s, Table(s, "1").Id, ("101", 2), ("201", 1));   // 24.00 + 2.40 VAT
            // 10.00 cash plus 16.40 card settles a's 26.40 as a split.
            Pay(s, a, new PaymentLine { Method = "CASH", Amount = 10m }, new PaymentLine { Method = "CREDIT_CARD", Amount = 16.40m });
            var b = Send(s, null, ("201", 1));
            // b is 14.00 + 1.40 = 15.40, paid in cash.
            Pay(s, b, new PaymentLine { Method = "CASH", Amount = 15.40m, Tendered = 20m });
            var c = Send(s, null, ("101", 1));
            // c, 5.00 + 0.50 = 5.50, is cancelled with a reason.
            s.Services.Orders.Cancel(c.Id, "left", s.Owner);
            var d = Send(s, null, ("201", 3));
            // d, 3 × 14.00 = 42.00 plus 4.20 = 46.20, is paid and then refunded.
            Pay(s, d, new PaymentLine { Method = "CASH", Amount = 46.20m });
            s.Services.Orders.Refund(d.Id, "cold", s.Owner);

            // As ReportsPage loads the "today" period.
            var r = s.Services.Reports.Sales(DateTime.Today, DateTime.Today.AddDays(1));

            // Only a and b count as sales: 24 + 14 = 38 subtotal, 3.80 tax, 41.80 total, averaging
            // 20.90.
            Assert.Equal((2, 38m, 3.80m, 41.80m, 20.90m), (r.OrderCount, r.Subtotal, r.Tax, r.Total, r.Average));
            Assert.Equal((1, 5.50m, 1, 46.20m), (r.CancelledCount, r.CancelledAmount, r.RefundCount, r.RefundAmount));
            // Cash is two payments, 10.00 + 15.40 = 25.40; d's refunded cash is not counted.
            Assert.Equal(new[] { ("CASH", 2, 25.40m), ("CREDIT_CARD", 1, 16.40m) }, r.Payments.Select(p => (p.Method, p.Count, p.Amount)));
            // Spaghetti from a and b gives 2 × 14 = 28; the bread comes from a only.
            Assert.Equal(new[] { ("Spaghetti Bolognese", 2, 28m), ("Garlic Bread", 2, 10m) }, r.TopItems.Select(i => (i.Name, i.Quantity, i.Amount)));
            Assert.Equal(new[] { ("Mains", 28m), ("Starters", 10m) }, r.Categories.Select(c => (c.Name, c.Amount)));
            Assert.Equal(("Owner", 2, 41.80m), r.Waiters.Select(w => (w.Name, w.Orders, w.Sales)).Single());
            Assert.Equal(("VAT", 3.80m), r.Taxes.Select(t => (t.Name, t.Amount)).Single());
            Assert.Equal((DateTime.Today, 2, 41.80m), r.Daily.Select(x => (x.Date, x.Orders, x.Sales)).Single());
            Assert.Equal(0, s.Services.Reports.Sales(DateTime.Today.AddDays(-1), DateTime.Today).OrderCount);
        }

        [Fact]
        public void Dashboard_ShowsTodaysSalesOpenBillsTablesAndTheWeek()
        {
            using var s = new TestStore();
            var open = Send(s, Table(s, "2").Id, ("201", 1));
            s.Services.Tables.ToggleReserved(Table(s, "3").Id, s.Owner);
            var paid = Send(s, null, ("101", 2));
            Pay(s, paid, new PaymentLine { Method = "CASH", Amount = 11m });

            var d = s.Services.Reports.Dashboard();

            // The open order is 14.00 + 1.40 = 15.40; the paid takeout is 11.00.
            Assert.Equal((1, 15.40m, 1, 11m, 11m), (d.OpenOrders, d.OpenAmount, d.CompletedToday, d.SalesToday, d.AverageToday));
            // Table 2 is active and table 3 reserved, leaving 6 of the 8 tables available.
            Assert.Equal((6, 1, 1), (d.AvailableTables, d.ActiveTables, d.ReservedTables));
            Assert.Equal(new[] { paid.Id, open.Id }, d.Recent.Select(o => o.Id));
            Assert.Equal(new[] { ("Garlic Bread", 2), ("Spaghetti Bolognese", 1) }, d.TopToday.Select(i => (i.Name, i.Quantity)));
            Assert.Equal(Enumerable.Range(-6, 7).Select(i => DateTime.Today.AddDays(i)), d.Week.Select(w => w.Date));
            // Only today's bucket, the last of the seven, has sales.
            Assert.Equal(new[] { 0m, 0m, 0m, 0m, 0m, 0m, 11m }, d.Week.Select(w => w.Sales));
        }
    }
}
