/*
 * Wraps order and table models in read-only objects that pages bind to, so each displayed value is
 * worked out from the model when read. TimeText turns a time into localized relative phrases for
 * order rows and table cards. ChartBar and HeroChip are plain settable holders for chart and
 * header values. TableCard derives from BindableBase, and RefreshTime lets a timer update its
 * elapsed-time label without re-creating the card.
 */
using System;
using GarraRia.Core.Common;
using GarraRia.Core.Models;
using GarraRia.Infrastructure;

namespace GarraRia.ViewModels
{
    /// <summary>A row of the order list (values computed here so the page binds to one item).</summary>
    public class OrderRow
    {
        public OrderRow(Order order) { Order = order; }

        public Order Order { get; }

        public string Id => Order.Id;
        public string Status => Order.Status;
        public bool Paid => Order.Paid;
        public string Number => Order.DisplayNumber;
        public decimal Total => Order.TotalAmount;
        public DateTime CreatedAt => Order.CreatedAt;
        public DateTime? PaidAt => Order.PaidAt;
        public string Waiter => Order.CreatedByName;
        public bool IsTakeout => Order.TableId == null;
        /// <summary>
        /// The takeout label needs both a null table id and an empty table number; IsTakeout looks
        /// only at the table id, so the two can disagree when a number is stored without an id.
        /// </summary>
        public string TableLabel => Order.TableId == null && string.IsNullOrEmpty(Order.TableNumber)
            ? Loc.T("Order.Takeout") : Loc.F("Tables.TableN", Order.TableNumber);
        /// <summary>
        /// Unpaid orders show no payment text.
        /// </summary>
        public string PaymentText => Order.Paid ? Loc.PaymentName(Order.PaymentMethod) : "";

        /// <summary>Relative age of the order, e.g. "5 min ago"; older bills show their date and time.</summary>
        public string AgeText => TimeText.Ago(Order.CreatedAt);
    }

    /// <summary>Small relative-time phrases.</summary>
    public static class TimeText
    {
        public static string Ago(DateTime time)
        {
            // Example: 30 seconds gives "just now", 45.8 minutes gives 45 minutes, and 3 hours
            // earlier today gives 3 hours. A bill from 23:30 yesterday seen at 01:00 is only 1.5
            // hours old but falls on another date, so it shows date and time ("g").
            var age = DateTime.Now - time;
            if (age.TotalMinutes < 1) return Loc.T("Time.JustNow");
            if (age.TotalMinutes < 60) return Loc.F("Time.MinutesAgo", (int)age.TotalMinutes);
            if (age.TotalHours < 24 && time.Date == DateTime.Today)
                return Loc.F("Time.HoursAgo", (int)age.TotalHours);
            return time.ToString(time.Date == DateTime.Today ? "t" : "g", Loc.Culture);
        }

        public static string Duration(DateTime since)
        {
            var age = DateTime.Now - since;
            if (age.TotalMinutes < 1) return Loc.T("Time.JustNow");
            if (age.TotalHours < 1) return Loc.F("Time.Minutes", (int)age.TotalMinutes);
            // Example: 95 minutes gives 1 hour and 35 minutes, because age.Minutes is the minute
            // part left after whole hours.
            return Loc.F("Time.HoursMinutes", (int)age.TotalHours, age.Minutes);
        }
    }

    /// <summary>A bar of the seven-day chart.</summary>
    public class ChartBar
    {
        public string Label { get; set; }
        public string ValueText { get; set; }
        public double Height { get; set; }
        public string Tip { get; set; }
        public bool IsToday { get; set; }
    }

    public class HeroChip
    {
        public string IconKey { get; set; }
        public string Text { get; set; }
        public string Tip { get; set; }
        public bool Attention { get; set; }
    }

    /// <summary>A table card of the waiter screen.</summary>
    public class TableCard : BindableBase
    {
        public TableCard(DiningTable table) { Table = table; }

        public DiningTable Table { get; }

        /// <summary>
        /// Inside this class TimeText names the string property below, not the static class; that
        /// is why the property itself spells out the full class name.
        /// </summary>
        public override string ToString() =>
            Loc.F("Tables.TableN", Table.Name) + ", " + SeatsText + ", " + StatusText
            + (TimeText.Length > 0 ? ", " + TimeText : "");

        public string Id => Table.Id;
        public string Name => Table.Name;
        public string Status => Table.Status;
        public bool IsActive => Table.Status == "ACTIVE";
        public bool IsReserved => Table.Status == "RESERVED";
        public bool IsAvailable => Table.Status == "AVAILABLE";

        /// <summary>Lower-case shape name, "square" when none is set.</summary>
        public string Shape => (Table.TableShape ?? "square").ToLowerInvariant();

        /// <summary>Area name of an area tile (for example the "Bar" tile).</summary>
        public string Area => Table.Local;

        public int Capacity => Table.Capacity;
        public string SeatsText => Loc.F("Tables.Seats", Table.Capacity);
        /// <summary>
        /// Any status other than RESERVED or ACTIVE is shown as available.
        /// </summary>
        public string StatusText => Table.Status == "RESERVED" ? Loc.T("Tables.Reserved")
            : Table.Status == "ACTIVE" ? Loc.T("Tables.Occupied")
            : Loc.T("Tables.Available");

        public string TimeText => IsActive && Table.SessionStartedAt != null
            ? GarraRia.ViewModels.TimeText.Duration(Table.SessionStartedAt.Value) : "";

        /// <summary>
        /// An amount is shown only for an occupied table with a positive open amount.
        /// </summary>
        public bool HasAmount => IsActive && Table.OpenAmount > 0;
        public decimal Amount => Table.OpenAmount;

        /// <summary>
        /// Shape is already lower case, so "Rectangle" also gives 236; every shape other than
        /// rectangle and bar, including round, gives 164.
        /// </summary>
        public double CardWidth => Shape == "rectangle" ? 236 : Shape == "bar" ? 290 : 164;

        public System.Windows.CornerRadius Corner => Shape == "round"
            ? new System.Windows.CornerRadius(70) : new System.Windows.CornerRadius(18);

        /// <summary>The time label of the card refreshes without re-creating the card.</summary>
        public void RefreshTime() => RaisePropertyChanged(nameof(TimeText));
    }
}
