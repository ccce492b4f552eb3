/*
 * Computes bill totals, discounts, tips, equal splits, suggested cash amounts and weighted shares
 * in the native library, and only TaxLabel runs in managed code. Every native call works the same
 * way: the inputs are put into a request object, each decimal is passed through Dec.S, and the
 * object is serialized to JSON and handed to an ElletorNative method. The JSON reply is then
 * deserialized, and its amounts are read back with Dec.D. Compute also rebuilds the names, rates
 * and types of the tax lines from the caller's own tax list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarraRia.Core.Models;
using GarraRia.Core.Native;

namespace GarraRia.Core.Pricing
{
    /// <summary>
    /// פריטים + מע"מ + הנחה + טיפ → סכום לתשלום. החישוב עצמו נעשה בספרייה המקומית.
    /// </summary>
    public class OrderAmounts
    {
        public decimal Subtotal { get; set; }
        public decimal Discount { get; set; }
        /// <summary>Net subtotal **before** tax.</summary>
        public decimal NetSubtotal { get; set; }
        public decimal Tax { get; set; }
        public decimal Tip { get; set; }
        public decimal Total { get; set; }
        public List<TaxLine> TaxLines { get; set; } = new List<TaxLine>();
    }

    public static class OrderCalculator
    {
        public static OrderAmounts Compute(decimal subtotal, decimal discount, decimal tip, IEnumerable<TaxItem> taxes)
        {
            // A null tax sequence becomes an empty list. The list is materialized once so that the
            // order sent to the native side is the same order that tl.Index is looked up against
            // below.
            var list = (taxes ?? Enumerable.Empty<TaxItem>()).ToList();
            // Makes one native round trip: a BillIn request goes out and the reply is read as
            // BillOut.
            var o = Json.Deserialize<BillOut>(ElletorNative.Bill(Json.Serialize(new BillIn
            {
                Subtotal = Dec.S(subtotal),
                Discount = Dec.S(discount),
                Tip = Dec.S(tip),
                Taxes = list.Select(t => new TaxIn { Value = Dec.S(t.Value), IsPercentage = t.IsPercentage }).ToList(),
            })));
            // Every amount, including Subtotal and Tip, is taken from the native reply rather than
            // copied from the arguments.
            var amounts = new OrderAmounts
            {
                Subtotal = Dec.D(o.Subtotal), Discount = Dec.D(o.Discount), NetSubtotal = Dec.D(o.NetSubtotal),
                Tax = Dec.D(o.Tax), Tip = Dec.D(o.Tip), Total = Dec.D(o.Total),
            };
            foreach (var tl in o.TaxLines)
            {
                // Index is a position in the list that was sent, so it must lie within that list,
                // or the list indexer throws. Names and percentage flags are kept only on the
                // managed side.
                var t = list[tl.Index];
                // Only percentage taxes get a Rate; fixed taxes get null. Tickets.Receipt uses
                // that null to decide whether to print "(rate%)" after the name.
                amounts.TaxLines.Add(new TaxLine { Name = t.Name, Amount = Dec.D(tl.Amount),
                                                Rate = t.IsPercentage ? (decimal?)t.Value : null,
                                                Type = t.IsPercentage ? TaxItem.Percentage : TaxItem.Fixed });
            }
            return amounts;
        }

        /// <summary>
        /// סכום ההנחה לפי ערך קבוע או אחוז.
        /// </summary>
        public static decimal DiscountAmount(decimal subtotal, decimal value, bool isPercent)
            => Dec.D(Json.Deserialize<string>(ElletorNative.Discount(Json.Serialize(new DiscountIn
            {
                Subtotal = Dec.S(subtotal), Value = Dec.S(value), IsPercent = isPercent }))));

        /// <summary>
        /// The percent is passed through as given, so 15 means fifteen percent and not 0.15.
        /// </summary>
        public static decimal TipAmount(decimal amountBeforeTip, decimal percent)
            => Dec.D(Json.Deserialize<string>(ElletorNative.Tip(Json.Serialize(new TipIn
            {
                AmountBeforeTip = Dec.S(amountBeforeTip), Percent = Dec.S(percent) }))));

        /// <summary>
        /// <para>Label for the tax line: the default label when there are no taxes, the
        /// tax's name (with its rate when it is a percentage) for one tax, and
        /// <paramref name="multipleFormat"/> with the count for several.</para>
        /// </summary>
        public static string TaxLabel(IReadOnlyList<TaxItem> taxes, string defaultLabel, string multipleFormat)
        {
            // A null list and an empty list both give the default label.
            if (taxes == null || taxes.Count == 0) return defaultLabel;
            if (taxes.Count == 1)
            {
                var t = taxes[0];
                // The "0.##" format drops trailing zeros, so a percentage value of 8.50 named VAT
                // prints as "VAT (8.5%)" and 17 prints as "VAT (17%)". A fixed tax shows only its
                // name.
                return t.IsPercentage ? $"{t.Name} ({t.Value.ToString("0.##")}%)" : t.Name;
            }
            // {0} = count.
            return string.Format(multipleFormat, taxes.Count);
        }

        /// <summary>
        /// חלוקת הסכום ל-<paramref name="parts"/> חלקים שווים.
        /// </summary>
        public static List<decimal> SplitEqually(decimal total, int parts)
            => Json.Deserialize<List<string>>(ElletorNative.SplitEqually(Json.Serialize(new SplitEquallyIn
            { Total = Dec.S(total), Parts = parts }))).Select(Dec.D).ToList();

        /// סכומי מזומן מוצעים לתשלום הסכום.
        public static List<decimal> SuggestedCash(decimal total)
            => Json.Deserialize<List<string>>(ElletorNative.SuggestedCash(Json.Serialize(Dec.S(total)))).Select(Dec.D).ToList();

        /// חלק אחד בחלוקת חשבון.
        public class Share
        {
            public decimal Amount { get; set; }
            public decimal Tax { get; set; }
            public decimal Tip { get; set; }
            public decimal Subtotal { get; set; }
        }

        /// <summary>
        /// חלוקת הסכום, המס והטיפ לפי הסכומים שניתנו.
        /// </summary>
        public static List<Share> SplitShares(decimal total, decimal tax, decimal tip, IEnumerable<decimal> amounts)
            => Json.Deserialize<List<ShareOut>>(ElletorNative.SplitShares(Json.Serialize(new SplitSharesIn
            { Total = Dec.S(total), Tax = Dec.S(tax), Tip = Dec.S(tip),
              Amounts = amounts.Select(Dec.S).ToList() })))
               .Select(x => new Share { Amount = Dec.D(x.Amount), Tax = Dec.D(x.Tax),
                                        Tip = Dec.D(x.Tip), Subtotal = Dec.D(x.Subtotal) }).ToList();
    }
}
