using System;
using System.Collections.Generic;
using System.Linq;

namespace GarraRia.Core.Models
{
    /// <summary>
    /// Store-wide settings, stored under the key "store".
    /// </summary>
    public class StoreSettings
    {
        public const string Key = "store";

        public string OrderPrefix { get; set; } = "OT";
        public List<int> TipPercents { get; set; } = new List<int> { 10, 15, 20 };
        public bool AutoPrintReceipt { get; set; }
        public bool AutoPrintKitchen { get; set; } = true;
        public bool ReceiptTaxDetails { get; set; } = true;
        public string ReceiptHeader { get; set; }
        public string ReceiptFooter { get; set; } = "Thank you for your visit!";
        public int PaperChars { get; set; } = 48;

        public bool OpenDrawerOnCash { get; set; }
        public int KanbanHours { get; set; } = 6;

        // Loyalty programme. MinRedeemPoints and MaxRedeemPercent are guardrails.
        public bool LoyaltyEnabled { get; set; } = true;
        public decimal PointsPerCurrency { get; set; } = 1m;
        public decimal SilverMinSpent { get; set; } = 150m;
        public decimal GoldMinSpent { get; set; } = 400m;
        public decimal SilverMultiplier { get; set; } = 1.2m;
        public decimal GoldMultiplier { get; set; } = 1.5m;
        public int RedeemPoints { get; set; } = 100;            // redeem step: points
        public decimal RedeemValue { get; set; } = 1m;          // and the money they cover
        public int MinRedeemPoints { get; set; } = 100;
        public int MaxRedeemPercent { get; set; } = 50;         // max share of an order payable in points

        /// <summary>Manual-entry currencies offered at the tender screen (see <see cref="ForeignCurrency"/>).</summary>
        public List<ForeignCurrency> ForeignCurrencies { get; set; } = new List<ForeignCurrency>();

        /// <summary>Hour (0-12) the business day starts — with 4, 2025-07-26 03:00 counts as July 25.</summary>
        public int DayStartHour { get; set; } = 0;

        public DateTime BusinessDay(DateTime time) => time.AddHours(-DayStartHour).Date;
        public DateTime DayStart(DateTime day) => day.Date.AddHours(DayStartHour);

        /// <summary>SQL expression grouping a timestamp column by business day. With a zero start
        /// that is the bare <c>substr(col,1,10)</c>; only a non-zero start wraps the column in datetime().</summary>
        public string SqlDay(string column)
            => DayStartHour == 0 ? "substr(" + column + ", 1, 10)"
                                 : "substr(datetime(" + column + ", '-" + DayStartHour + " hours'), 1, 10)";

        /// <summary>Enabled foreign currency with a positive rate by code, or null (case-insensitive).</summary>
        public ForeignCurrency FindForeignCurrency(string code)
            => ForeignCurrencies?.FirstOrDefault(c => c != null && c.Enabled && c.Rate > 0
               && string.Equals((c.Code ?? "").Trim(), (code ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

        public static StoreSettings Normalize(StoreSettings s)
        {
            s = s ?? new StoreSettings();
            if (s.ForeignCurrencies == null) s.ForeignCurrencies = new List<ForeignCurrency>();
            s.ForeignCurrencies.RemoveAll(c => c == null || string.IsNullOrWhiteSpace(c.Code));
            foreach (var c in s.ForeignCurrencies) c.Code = c.Code.Trim().ToUpperInvariant();
            if (s.TipPercents == null) s.TipPercents = new List<int> { 10, 15, 20 };
            if (string.IsNullOrWhiteSpace(s.OrderPrefix)) s.OrderPrefix = "OT";
            if (s.KanbanHours < 1 || s.KanbanHours > 72) s.KanbanHours = 6;
            if (s.DayStartHour < 0 || s.DayStartHour > 12) s.DayStartHour = 0;
            if (s.PaperChars < 24 || s.PaperChars > 64) s.PaperChars = 48;
            if (s.PointsPerCurrency < 0 || s.PointsPerCurrency > 1000) s.PointsPerCurrency = 1m;
            if (s.SilverMinSpent < 0) s.SilverMinSpent = 0;
            if (s.GoldMinSpent < s.SilverMinSpent) s.GoldMinSpent = s.SilverMinSpent;
            if (s.SilverMultiplier < 0 || s.SilverMultiplier > 100) s.SilverMultiplier = 1m;
            if (s.GoldMultiplier < 0 || s.GoldMultiplier > 100) s.GoldMultiplier = 1m;
            if (s.RedeemPoints < 1) s.RedeemPoints = 100;
            if (s.RedeemValue <= 0) s.RedeemValue = 1m;
            if (s.MinRedeemPoints < 0) s.MinRedeemPoints = 0;
            if (s.MaxRedeemPercent < 1 || s.MaxRedeemPercent > 100) s.MaxRedeemPercent = 50;
            return s;
        }
    }

    /// <summary>
    /// A manual-entry foreign currency. <see cref="Rate"/> is the base-currency value of one unit
    /// of this currency.
    /// </summary>
    public class ForeignCurrency
    {
        public string Code { get; set; }
        public decimal Rate { get; set; }
        public bool Enabled { get; set; } = true;

        /// <summary>The foreign amount in base-currency terms.</summary>
        public decimal ToBase(decimal foreignAmount) => Pricing.Money.Round(foreignAmount * Rate);

        /// <summary>The same amount expressed in this currency.</summary>
        public decimal FromBase(decimal baseAmount) => Rate <= 0 ? 0 : Pricing.Money.Round(baseAmount / Rate);

        /// <summary>The foreign amount that covers <paramref name="baseAmount"/>: rounded up to two
        /// decimals, then one hundredth lower when that still converts back to at least the base amount.</summary>
        public decimal FromBaseUp(decimal baseAmount)
        {
            if (Rate <= 0) return 0;
            var amount = Math.Ceiling(baseAmount / Rate * 100) / 100;      // 2dp ceiling first
            if (amount >= 0.01m && ToBase(amount - 0.01m) >= baseAmount) amount -= 0.01m;
            return amount;
        }
    }
}
