/*
 * Plain result types that ReportService fills through Dapper column mapping and by hand, with two
 * derived members. SalesReport and DashboardData are the roots, and their lists start out empty
 * rather than null, so a range with no data still yields empty collections.
 */
using System;
using System.Collections.Generic;
using GarraRia.Core.Data;
using GarraRia.Core.Models;

namespace GarraRia.Core.Services
{
    /// <summary>
    /// Amount is in local currency and may have been adjusted for foreign change after the query. A
    /// CASH row created during that adjustment has Count 0.
    /// </summary>
    public class PaymentBreakdown
    {
        public string Method { get; set; }
        public int Count { get; set; }
        public decimal Amount { get; set; }
        public decimal ForeignAmount { get; set; }
    }

    public class DailySales
    {
        public string Day { get; set; }
        public int Orders { get; set; }
        public decimal Sales { get; set; }
        public decimal Tax { get; set; }
        public decimal Tips { get; set; }
        /// <summary>
        /// Throws for a null Day or for one that is not in exact "yyyy-MM-dd" form.
        /// </summary>
        public DateTime Date => DateTime.ParseExact(Day, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }

    public class ItemSales
    {
        public string Name { get; set; }
        public int Quantity { get; set; }
        public decimal Amount { get; set; }
    }

    public class CategorySales
    {
        public string Name { get; set; }
        public int Quantity { get; set; }
        public decimal Amount { get; set; }
    }

    public class WaiterSales
    {
        public string Name { get; set; }
        public int Orders { get; set; }
        public decimal Sales { get; set; }
        public decimal Tips { get; set; }
    }

    public class TaxTotal
    {
        public string Name { get; set; }
        public decimal Amount { get; set; }
    }

    public class SalesReport
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public int OrderCount { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Discounts { get; set; }
        public decimal Tax { get; set; }
        public decimal Tips { get; set; }
        public decimal Total { get; set; }
        /// <summary>
        /// Returns 0 when there are no orders; 250 over 3 gives 83.33, using Math.Round's default
        /// round-half-to-even, so 0.125 becomes 0.12.
        /// </summary>
        public decimal Average => OrderCount == 0 ? 0 : Math.Round(Total / OrderCount, 2);
        public int GuestCount { get; set; }
        public int CancelledCount { get; set; }
        public decimal CancelledAmount { get; set; }
        public int RefundCount { get; set; }
        public decimal RefundAmount { get; set; }
        public List<PaymentBreakdown> Payments { get; set; } = new List<PaymentBreakdown>();
        public List<DailySales> Daily { get; set; } = new List<DailySales>();
        public List<ItemSales> TopItems { get; set; } = new List<ItemSales>();
        public List<CategorySales> Categories { get; set; } = new List<CategorySales>();
        public List<WaiterSales> Waiters { get; set; } = new List<WaiterSales>();
        public List<TaxTotal> Taxes { get; set; } = new List<TaxTotal>();
    }

    /// <summary>
    /// Tax and Tips in the Week rows stay 0, because the dashboard query selects only the day, the
    /// order count and sales.
    /// </summary>
    public class DashboardData
    {
        public int OpenOrders { get; set; }
        public int CompletedToday { get; set; }
        public int AvailableTables { get; set; }
        public int ActiveTables { get; set; }
        public int ReservedTables { get; set; }
        public decimal SalesToday { get; set; }
        public decimal AverageToday { get; set; }
        public decimal OpenAmount { get; set; }
        public List<Order> Recent { get; set; } = new List<Order>();
        public List<ItemSales> TopToday { get; set; } = new List<ItemSales>();
        public List<DailySales> Week { get; set; } = new List<DailySales>();
    }
}
