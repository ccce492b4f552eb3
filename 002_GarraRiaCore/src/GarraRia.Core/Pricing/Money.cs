using System;
using System.Collections.Generic;

namespace GarraRia.Core.Pricing
{
    /// <summary>טיפול בסכומי כסף ובסימני מטבע.</summary>
    public static class Money
    {
        /// <summary>עיגול לשתי ספרות, חצי הרחק מאפס.</summary>
        public static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// קוד מטבע → סימן.
        /// </summary>
        public static readonly Dictionary<string, string> Currencies = new Dictionary<string, string>
        {
            ["USD"] = "$",  ["CAD"] = "$",  ["AUD"] = "$",  ["NZD"] = "$",  ["MXN"] = "$",
            ["HKD"] = "HK$", ["SGD"] = "S$",
            ["EUR"] = "€",  ["GBP"] = "£",  ["CNY"] = "¥",  ["JPY"] = "¥",  ["KRW"] = "₩", ["VND"] = "₫", ["THB"] = "฿",
            ["CHF"] = "CHF", ["INR"] = "₹", ["BRL"] = "R$", ["RUB"] = "₽",
        };

        /// <summary>שם מטבע → סימן; מטבע לא ידוע → הקוד עצמו, ולא מטבע אחר בלי להגיד.</summary>
        public static string SymbolOf(string currencyCode)
            => currencyCode != null && Currencies.TryGetValue(currencyCode.ToUpperInvariant(), out var s)
                ? s : currencyCode ?? "$";

        /// <summary>
        /// Only the culture's grouping and decimal separator are used, and the symbol always goes
        /// before the number with no space.
        /// </summary>
        public static string Format(decimal value, string symbol, System.Globalization.CultureInfo culture)
        {
            // The absolute value is formatted so the culture's own minus sign stays out of the
            // number; with en-US, -1234.5 and "$" give "-$1,234.50".
            var n = Math.Abs(value).ToString("N2", culture);
            // סימן המינוס לפני סימן המטבע.
            return (value < 0 ? "-" : "") + symbol + n;
        }
    }
}
