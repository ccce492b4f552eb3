/*
 * Tests the native-backed pricing and password code: bill totals with a percentage and a fixed
 * tax, discount caps, equal and proportional splits, suggested cash, and PBKDF2 hashes. xUnit
 * makes a new instance for each test, so the constructor runs before every test and fails it with
 * the engine's load error when the native engine cannot start.
 */
using System.Collections.Generic;
using System.Linq;
using GarraRia.Core.Models;
using GarraRia.Core.Native;
using GarraRia.Core.Pricing;
using GarraRia.Core.Services;
using Xunit;

namespace GarraRia.Core.Tests
{
    public class NativeCoreTests
    {
        /// <summary>
        /// VAT is a percentage of the net subtotal; Service adds a flat 1.50 as it is.
        /// </summary>
        private static readonly List<TaxItem> Taxes = new List<TaxItem>
        {
            new TaxItem { Name = "VAT", Value = 8.875m, Type = TaxItem.Percentage },
            new TaxItem { Name = "Service", Value = 1.5m, Type = TaxItem.Fixed },
        };

        public NativeCoreTests()
        {
            Assert.True(NativeEngine.Init(), NativeEngine.LoadError);
        }

        [Fact]
        public void BillTaxesTheDiscountedSubtotalLineByLineAndAddsTheTip()
        {
            // As PaymentViewModel does: the tip is a percent of net + tax.
            OrderAmounts beforeTip = OrderCalculator.Compute(100m, 5m, 0m, Taxes);
            // The tip base is the net 95 plus tax 9.93 (VAT 8.875% of 95 = 8.43125, rounded to
            // 8.43, plus the 1.50), so 10% gives 10.493, rounded to 10.49; the total is 95 + 9.93
            // + 10.49 = 115.42.
            decimal tip = OrderCalculator.TipAmount(beforeTip.NetSubtotal + beforeTip.Tax, 10m);
            OrderAmounts a = OrderCalculator.Compute(100m, 5m, tip, Taxes);

            Assert.Equal(10.49m, tip);
            Assert.Equal(new[] { 100m, 5m, 95m, 9.93m, 10.49m, 115.42m }, new[] { a.Subtotal, a.Discount, a.NetSubtotal, a.Tax, a.Tip, a.Total });
            Assert.Equal(new[] { ("VAT", 8.43m, (decimal?)8.875m, "PERCENTAGE"), ("Service", 1.50m, (decimal?)null, "FIXED") },
                a.TaxLines.Select(l => (l.Name, l.Amount, l.Rate, l.Type)));
        }

        [Fact]
        public void DiscountNeverExceedsTheSubtotal()
        {
            // A discount of 50 on 20 is capped at 20, leaving VAT at 0 while the fixed 1.50 is
            // still charged.
            OrderAmounts a = OrderCalculator.Compute(20m, 50m, 0m, Taxes);
            Assert.Equal(new[] { 20m, 0m, 1.50m, 1.50m }, new[] { a.Discount, a.NetSubtotal, a.Tax, a.Total });
            // Both 150% of 20 and a flat 25 off 20 are capped at the subtotal.
            Assert.Equal(20m, OrderCalculator.DiscountAmount(20m, 150m, true));
            Assert.Equal(20m, OrderCalculator.DiscountAmount(20m, 25m, false));
            Assert.Equal(5m, OrderCalculator.DiscountAmount(33.33m, 15m, true));   // 4.9995 rounds away from zero
        }

        [Fact]
        public void EqualSplitGivesTheLeftoverCentsToTheFirstParts()
        {
            // 200 cents over 6 parts is 33 each with 2 left over, which go one each to the first
            // two parts.
            Assert.Equal(new[] { 0.34m, 0.34m, 0.33m, 0.33m, 0.33m, 0.33m }, OrderCalculator.SplitEqually(2.00m, 6));
        }

        [Fact]
        public void SharesSplitTaxAndTipInProportionWithTheRemainderOnTheLast()
        {
            // Each share is 33.33% of 100: tax 8.88 × 0.3333 ≈ 2.96 for the first two and 8.88 −
            // 5.92 = 2.96 for the last; tip 10.01 gives 3.34, 3.34 and the remaining 3.33.
            List<OrderCalculator.Share> s = OrderCalculator.SplitShares(100m, 8.88m, 10.01m, new[] { 33.33m, 33.33m, 33.34m });
            Assert.Equal(new[] { 33.33m, 33.33m, 33.34m }, s.Select(x => x.Amount));
            Assert.Equal(new[] { 2.96m, 2.96m, 2.96m }, s.Select(x => x.Tax));
            Assert.Equal(new[] { 3.34m, 3.34m, 3.33m }, s.Select(x => x.Tip));
            Assert.All(s, x => Assert.Equal(x.Amount - x.Tax - x.Tip, x.Subtotal));

            // A zero total must still split into zero parts.
            Assert.All(OrderCalculator.SplitShares(0m, 0m, 0m, new[] { 0m, 0m }), x => Assert.Equal(0m, x.Tax + x.Tip + x.Subtotal));
        }

        [Fact]
        public void SuggestedCashIsRoundAmountsAboveTheTotal()
        {
            Assert.Equal(new[] { 25m, 30m, 40m, 50m }, OrderCalculator.SuggestedCash(23.45m));
            Assert.Equal(new[] { 50m, 60m, 100m, 200m }, OrderCalculator.SuggestedCash(45m));
        }

        [Fact]
        public void PasswordVerifiesOnlyTheRightSecret()
        {
            string hash = PasswordHasher.Hash("s3cret pass");
            Assert.StartsWith("pbkdf2-sha256$", hash);
            Assert.NotEqual(hash, PasswordHasher.Hash("s3cret pass"));   // salted
            Assert.True(PasswordHasher.Verify("s3cret pass", hash));
            Assert.False(PasswordHasher.Verify("s3cret pasS", hash));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("1234")]
        [InlineData("pbkdf2-sha256$1000$zz$00")]
        [InlineData("pbkdf2-sha256$20000$0011$")]
        public void MalformedStoredHashNeverMatches(string stored)
        {
            // Null and empty are refused before the native call; the other malformed strings reach
            // it and must return false instead of matching or throwing.
            Assert.False(PasswordHasher.Verify("1234", stored));
        }
    }
}
