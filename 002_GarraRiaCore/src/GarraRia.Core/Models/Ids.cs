using System;

namespace GarraRia.Core.Models
{
    /// <summary>
    /// Allocates primary keys.
    /// </summary>
    public static class Ids
    {
        /// <summary>A fresh 32-char hex UUID (N format).</summary>
        public static string New() { return Guid.NewGuid().ToString("N"); }
    }

    /// <summary>Order lifecycle status, stored as plain text.</summary>
    public static class OrderStatus
    {
        public const string Pending = "PENDING";
        public const string Confirmed = "CONFIRMED";
        public const string Completed = "COMPLETED";
        public const string Cancelled = "CANCELLED";

        /// <summary>An order is still live on the floor until it is completed or cancelled.</summary>
        public static bool IsOpen(string status)
        {
            return status != Completed && status != Cancelled;
        }
    }

    /// <summary>The four table shapes the floor plan knows how to draw.</summary>
    public static class TableShape
    {
        public const string Square = "square";
        public const string Round = "round";
        public const string Rectangle = "rectangle";
        public const string Bar = "bar";

        /// <summary>Every shape constant, so no layer invents its own vocabulary.</summary>
        public static readonly string[] All = { Square, Round, Rectangle, Bar };
    }

    /// <summary>How a guest settled an order.</summary>
    public static class PaymentMethod
    {
        public const string Cash = "CASH";
        public const string Card = "CREDIT_CARD";
        public const string Qr = "QR_PAY";
        public const string Other = "OTHER";
        // A bill settled by more than one payment.
        public const string Split = "SPLIT_BILL";

        /// <summary>
        /// Prefix for foreign-currency cash ("fx:USD").
        /// </summary>
        public const string ForeignPrefix = "fx:";

        public static string Foreign(string currencyCode) { return ForeignPrefix + (currencyCode ?? "").Trim().ToUpperInvariant(); }
        public static bool IsForeign(string method) { return method != null && method.StartsWith(ForeignPrefix, StringComparison.Ordinal); }
        public static string ForeignCode(string method) { return IsForeign(method) ? method.Substring(ForeignPrefix.Length) : null; }
        /// <summary>Cash-like methods feed the cash drawer (in local and foreign currency).</summary>
        public static bool IsCashLike(string method) { return method == Cash || IsForeign(method); }

        /// <summary>The four single-method payment options offered at the till.</summary>
        public static readonly string[] Single = { Cash, Card, Qr, Other };
    }

    /// <summary>The stations a printer can be routed to.</summary>
    public static class PrinterLocation
    {
        public const string Front = "FRONT";
        public const string Kitchen = "KITCHEN";
        public const string Bar = "BAR";
        public const string Dessert = "DESSERT";

        /// <summary>Back-of-house stations.</summary>
        public static bool IsKitchen(string location) { return location == Kitchen || location == Bar || location == Dessert; }

        public static readonly string[] All = { Front, Kitchen, Bar, Dessert };
    }
}
