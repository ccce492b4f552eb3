/*
 * Builds the sales report for a time range and the dashboard snapshot by running SQL through
 * Dapper inside a single _db.Run callback. Most figures count paid, non-refunded orders whose
 * paid_at falls in a half-open range, while cancellations use created_at and refunds use
 * refunded_at. Money columns are summed with SqliteConnection.SumMoney. After the query, the
 * payment breakdown is adjusted in memory for change given on foreign-currency payments, and tax
 * totals are added up in memory from each order's tax details. Dashboard derives "today" from the
 * store's business day and pads its seven-day series with empty days.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dapper;
using GarraRia.Core.Data;
using GarraRia.Core.Models;
using Sqlite = GarraRia.Core.Data.Sqlite;

namespace GarraRia.Core.Services
{
    public class ReportService
    {
        private readonly Database _db;
        private readonly SettingsService _settings;

        public ReportService(Database db, SettingsService settings)
        {
            _db = db;
            _settings = settings;
        }

        /// <summary>
        /// The range is half-open: with from at midnight on day 1 and to at midnight on day 8,
        /// exactly seven days are covered. Every query runs on the one connection handed in by Run.
        /// </summary>
        public SalesReport Sales(DateTime from, DateTime to)
        {
            var p = new { from, to };
            return _db.Run(cn =>
            {
                var r = new SalesReport { From = from, To = to };
                // A single aggregate row holding the count, the money sums and guests; COALESCE
                // keeps guests at 0 when no order matches.
                var totals = cn.QueryFirst<Totals>(
                    "SELECT COUNT(*) AS cnt, " + Sqlite.SqliteConnection.SumMoney("subtotal") + " AS subtotal, " +
                    Sqlite.SqliteConnection.SumMoney("discount_amount") + " AS discounts, " +
                    Sqlite.SqliteConnection.SumMoney("tax_amount") + " AS tax, " +
                    Sqlite.SqliteConnection.SumMoney("tip_amount") + " AS tips, " +
                    Sqlite.SqliteConnection.SumMoney("total_amount") + " AS total, " +
                    "COALESCE(SUM(guest_count), 0) AS guests FROM orders " +
                    "WHERE paid = 1 AND payment_status <> 'REFUNDED' AND paid_at >= @from AND paid_at < @to", p);
                r.OrderCount = totals.Cnt;
                r.Subtotal = totals.Subtotal;
                r.Discounts = totals.Discounts;
                r.Tax = totals.Tax;
                r.Tips = totals.Tips;
                r.Total = totals.Total;
                r.GuestCount = totals.Guests;
                // Cancellations are counted by creation time and status alone, whether or not the
                // order was paid, so they are separate from the totals above.
                var cancelled = cn.QueryFirst<CancelledTotals>(
                    "SELECT COUNT(*) AS cnt, " + Sqlite.SqliteConnection.SumMoney("total_amount") + " AS amount FROM orders " +
                    "WHERE status = 'CANCELLED' AND created_at >= @from AND created_at < @to", p);
                r.CancelledCount = cancelled.Cnt;
                r.CancelledAmount = cancelled.Amount;
                // Refunds are dated by refunded_at. Because the queries above exclude refunded
                // orders outright, a refund also drops the order from reports covering the period
                // in which it was paid.
                var refunds = cn.QueryFirst<CancelledTotals>(
                    "SELECT COUNT(*) AS cnt, " + Sqlite.SqliteConnection.SumMoney("total_amount") + " AS amount FROM orders " +
                    "WHERE payment_status = 'REFUNDED' AND refunded_at >= @from AND refunded_at < @to", p);
                r.RefundCount = refunds.Cnt;
                r.RefundAmount = refunds.Amount;
                // Only COMPLETED payments on qualifying orders count, one row per method, largest
                // amount first.
                r.Payments = cn.Query<PaymentBreakdown>(
                    "SELECT pm.payment_method AS method, COUNT(*) AS count, " +
                    Sqlite.SqliteConnection.SumMoney("pm.amount") + " AS amount, " +
                    Sqlite.SqliteConnection.SumMoney("pm.foreign_amount") + " AS foreign_amount " +
                    "FROM payments pm JOIN orders o ON o.id = pm.order_id " +
                    "WHERE o.paid = 1 AND o.payment_status <> 'REFUNDED' AND o.paid_at >= @from AND o.paid_at < @to " +
                    "AND pm.status = 'COMPLETED' GROUP BY pm.payment_method ORDER BY amount DESC", p).AsList();
                // Change on a foreign payment is handed back in local cash: credit it to the
                // foreign rows and deduct it from CASH.
                var fxChange = cn.ExecuteScalar<decimal>(
                    "SELECT " + Sqlite.SqliteConnection.SumMoney("pm.change_amount") + " FROM payments pm JOIN orders o ON o.id = pm.order_id " +
                    "WHERE o.paid = 1 AND o.payment_status <> 'REFUNDED' AND o.paid_at >= @from AND o.paid_at < @to " +
                    "AND pm.status = 'COMPLETED' AND pm.payment_method LIKE 'fx:%'", p);
                // Skipped entirely when no foreign change was given. Otherwise a foreign row of 50
                // whose payments gave 5 in change becomes 55, and a CASH row of 100 becomes 95.
                if (fxChange != 0m)
                {
                    // Each foreign row fetches the change for its own method, so each row is
                    // credited only with its own share.
                    foreach (var row in r.Payments.Where(row => PaymentMethod.IsForeign(row.Method)))
                    {
                        row.Amount += cn.ExecuteScalar<decimal>(
                            "SELECT " + Sqlite.SqliteConnection.SumMoney("pm.change_amount") + " FROM payments pm JOIN orders o ON o.id = pm.order_id " +
                            "WHERE o.paid = 1 AND o.payment_status <> 'REFUNDED' AND o.paid_at >= @from AND o.paid_at < @to " +
                            "AND pm.status = 'COMPLETED' AND pm.payment_method = @method",
                            new { from, to, method = row.Method });
                    }
                    // When the range had no cash payments, a CASH row with Count 0 is created to
                    // take the deduction, and its amount can then be negative.
                    var cash = r.Payments.FirstOrDefault(row => row.Method == PaymentMethod.Cash) ?? new PaymentBreakdown { Method = PaymentMethod.Cash };
                    if (!r.Payments.Contains(cash)) r.Payments.Add(cash);
                    cash.Amount -= fxChange;
                    // Re-sorted because the adjustments can change the order of the amounts.
                    r.Payments = r.Payments.OrderByDescending(row => row.Amount).ToList();
                }
                // The store supplies the SQL day expression; the same expression is used in SELECT
                // and GROUP BY so the keys match.
                var dayExpr = _settings.Store.SqlDay("paid_at");
                r.Daily = cn.Query<DailySales>(
                    "SELECT " + dayExpr + " AS day, COUNT(*) AS orders, " + Sqlite.SqliteConnection.SumMoney("total_amount") + " AS sales, " +
                    Sqlite.SqliteConnection.SumMoney("tax_amount") + " AS tax, " + Sqlite.SqliteConnection.SumMoney("tip_amount") + " AS tips " +
                    "FROM orders WHERE paid = 1 AND payment_status <> 'REFUNDED' AND paid_at >= @from AND paid_at < @to " +
                    "GROUP BY " + dayExpr + " ORDER BY day", p).AsList();
                // Cancelled lines are left out. Lines are grouped by name, so items that share a
                // name merge into one row. Capped at 50 rows, ordered by quantity and then amount.
                r.TopItems = cn.Query<ItemSales>(
                    "SELECT oi.item_name AS name, SUM(oi.quantity) AS quantity, " + Sqlite.SqliteConnection.SumMoney("oi.line_total") + " AS amount " +
                    "FROM order_items oi JOIN orders o ON o.id = oi.order_id WHERE o.paid = 1 AND o.payment_status <> 'REFUNDED' " +
                    "AND o.paid_at >= @from AND o.paid_at < @to AND oi.preparation_status <> 'CANCELLED' " +
                    "GROUP BY oi.item_name ORDER BY quantity DESC, amount DESC LIMIT 50", p).AsList();
                // The LEFT JOINs keep lines whose item or category no longer resolves; those lines
                // fall into a bucket with an empty name.
                r.Categories = cn.Query<CategorySales>(
                    "SELECT COALESCE(c.default_name, '') AS name, SUM(oi.quantity) AS quantity, " + Sqlite.SqliteConnection.SumMoney("oi.line_total") + " AS amount " +
                    "FROM order_items oi JOIN orders o ON o.id = oi.order_id LEFT JOIN items i ON i.id = oi.item_id " +
                    "LEFT JOIN categories c ON c.id = i.category_id WHERE o.paid = 1 AND o.payment_status <> 'REFUNDED' " +
                    "AND o.paid_at >= @from AND o.paid_at < @to AND oi.preparation_status <> 'CANCELLED' " +
                    "GROUP BY COALESCE(c.default_name, '') ORDER BY amount DESC", p).AsList();
                // Orders with no creator name are grouped together under an empty name.
                r.Waiters = cn.Query<WaiterSales>(
                    "SELECT COALESCE(created_by_name, '') AS name, COUNT(*) AS orders, " + Sqlite.SqliteConnection.SumMoney("total_amount") + " AS sales, " +
                    Sqlite.SqliteConnection.SumMoney("tip_amount") + " AS tips FROM orders " +
                    "WHERE paid = 1 AND payment_status <> 'REFUNDED' AND paid_at >= @from AND paid_at < @to " +
                    "GROUP BY COALESCE(created_by_name, '') ORDER BY sales DESC", p).AsList();
                // Tax lines live in a stored field rather than in columns, so they are parsed and
                // summed here by name: two orders with lines "A" 1.50 and "A" 2.00 give "A" 3.50.
                var details = cn.Query<string>(
                    "SELECT tax_details FROM orders WHERE paid = 1 AND payment_status <> 'REFUNDED' AND paid_at >= @from AND paid_at < @to", p);
                var sums = new Dictionary<string, decimal>();
                foreach (var d in details)
                {
                    foreach (var line in TaxLine.ParseList(d))
                        sums[line.Name ?? ""] = (sums.TryGetValue(line.Name ?? "", out var cur) ? cur : 0m) + line.Amount;
                }
                r.Taxes = sums.Select(kv => new TaxTotal { Name = kv.Key, Amount = kv.Value }).OrderByDescending(t => t.Amount).ToList();
                return r;
            });
        }

        /// <summary>
        /// Open orders are counted across all dates; the today figures cover the 24 hours from
        /// DayStart of the current business day.
        /// </summary>
        public DashboardData Dashboard()
        {
            var store = _settings.Store;
            var now = Clock.Now;
            var businessToday = store.BusinessDay(now);
            var today = store.DayStart(businessToday);
            var tomorrow = today.AddDays(1);
            return _db.Run(cn =>
            {
                // Returns one row combining order subqueries with counts over active tables, where
                // SUM of a comparison counts the rows for which it is true.
                var d = cn.QueryFirst<DashboardData>(
                    "SELECT (SELECT COUNT(*) FROM orders WHERE status NOT IN ('COMPLETED','CANCELLED')) AS open_orders, " +
                    "(SELECT " + Sqlite.SqliteConnection.SumMoney("total_amount") + " FROM orders WHERE status NOT IN ('COMPLETED','CANCELLED')) AS open_amount, " +
                    "(SELECT COUNT(*) FROM orders WHERE paid = 1 AND payment_status <> 'REFUNDED' AND paid_at >= @today AND paid_at < @tomorrow) AS completed_today, " +
                    "(SELECT " + Sqlite.SqliteConnection.SumMoney("total_amount") + " FROM orders WHERE paid = 1 AND payment_status <> 'REFUNDED' AND paid_at >= @today AND paid_at < @tomorrow) AS sales_today, " +
                    "COALESCE(SUM(status = 'AVAILABLE'), 0) AS available_tables, COALESCE(SUM(status = 'ACTIVE'), 0) AS active_tables, " +
                    "COALESCE(SUM(status = 'RESERVED'), 0) AS reserved_tables FROM tables WHERE is_active = 1", new { today, tomorrow });
                // Guards against division by zero; 100 over 3 orders rounds to 33.33.
                d.AverageToday = d.CompletedToday == 0 ? 0m : Math.Round(d.SalesToday / d.CompletedToday, 2);
                // The six most recently updated orders of any status.
                d.Recent = cn.Query<Order>("SELECT * FROM orders ORDER BY updated_at DESC LIMIT 6").AsList();
                // Unlike Sales, this uses creation time and any order that is not cancelled, paid
                // or not; it keeps the top five by quantity.
                d.TopToday = cn.Query<ItemSales>(
                    "SELECT oi.item_name AS name, SUM(oi.quantity) AS quantity, " + Sqlite.SqliteConnection.SumMoney("oi.line_total") + " AS amount " +
                    "FROM order_items oi JOIN orders o ON o.id = oi.order_id WHERE o.created_at >= @today AND o.created_at < @tomorrow " +
                    "AND o.status <> 'CANCELLED' AND oi.preparation_status <> 'CANCELLED' " +
                    "GROUP BY oi.item_name ORDER BY quantity DESC LIMIT 5", new { today, tomorrow }).AsList();
                // A trailing week ending on today, with one row per day even when there were no sales.
                var weekFrom = today.AddDays(-6);
                var dayExpr = store.SqlDay("paid_at");
                // Keyed by the Day string; the lookup below matches only when SqlDay yields
                // "yyyy-MM-dd" values.
                var byDay = cn.Query<DailySales>(
                    "SELECT " + dayExpr + " AS day, COUNT(*) AS orders, " + Sqlite.SqliteConnection.SumMoney("total_amount") + " AS sales " +
                    "FROM orders WHERE paid = 1 AND payment_status <> 'REFUNDED' AND paid_at >= @weekStart AND paid_at < @tomorrow GROUP BY " + dayExpr,
                    new { weekStart = weekFrom, tomorrow }).ToDictionary(x => x.Day);
                // Walks the seven business days ending today, oldest first, always adding seven
                // rows; a day without sales gets an empty DailySales.
                for (var day = businessToday.AddDays(-6); day <= businessToday; day = day.AddDays(1))
                {
                    var key = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    d.Week.Add(byDay.TryGetValue(key, out var row) ? row : new DailySales { Day = key });
                }
                return d;
            });
        }

        /// <summary>
        /// The property names must match the column aliases in the totals query for Dapper to fill
        /// them.
        /// </summary>
        private class Totals
        {
            public int Cnt { get; set; }
            public decimal Subtotal { get; set; }
            public decimal Discounts { get; set; }
            public decimal Tax { get; set; }
            public decimal Tips { get; set; }
            public decimal Total { get; set; }
            public int Guests { get; set; }
        }

        /// <summary>
        /// Also reused for the refund query, which uses the same cnt and amount aliases.
        /// </summary>
        private class CancelledTotals
        {
            public int Cnt { get; set; }
            public decimal Amount { get; set; }
        }
    }
}
