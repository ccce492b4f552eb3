/*
 * Covers paying an order. Each test submits a cart with OrderTests.Send, prices the bill with
 * OrderCalculator.Compute as the payment screen does, and then runs ValidatePay before Pay through
 * Complete. The cases are cash change, foreign tender, discounts that need a manager, tips, split
 * bills, member points and refunds. Each checks the order, payment, table and member records left
 * behind. Errors are asserted by the message key their BusinessException carries.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using GarraRia.Core.Models;
using GarraRia.Core.Pricing;
using GarraRia.Core.Services;
using Xunit;
using static GarraRia.Core.Tests.OrderTests;

namespace GarraRia.Core.Tests
{
    /// <summary>Payments as PaymentViewModel builds them: the bill from OrderCalculator, then ValidatePay and Pay.</summary>
    public class PaymentTests
    {
        /// <summary>
        /// Sums the line totals of the non-voided items and passes them to Compute together with
        /// the discount, the tip and the store's tax setup, so a test can pay exactly the total
        /// that ValidatePay expects.
        /// </summary>
        private static OrderAmounts Bill(TestStore s, Order o, decimal discount = 0, decimal tip = 0)
            => OrderCalculator.Compute(o.Items.Where(i => !i.IsVoided).Sum(i => i.LineTotal), discount, tip, s.Services.Settings.Taxes);

        /// <summary>
        /// ValidatePay runs first, so a bad request throws before Pay records anything; Pay returns
        /// the updated order.
        /// </summary>
        private static Order Complete(TestStore s, Order o, PayRequest req, User by)
        {
            s.Services.Orders.ValidatePay(o.Id, req, by);
            return s.Services.Orders.Pay(o.Id, req, by);
        }

        /// <summary>
        /// Returns the message of the BusinessException the action throws; the test fails if the
        /// action throws none.
        /// </summary>
        private static string Error(System.Action a) => Assert.Throws<BusinessException>(a).Message;

        [Fact]
        public void Cash_RecordsTheChangeClosesTheOrderAndFreesTheTable()
        {
            using var s = new TestStore();
            // Two Garlic Bread: 10.00 plus 1.00 tax gives 11.00.
            var order = Send(s, Table(s, "4").Id, ("101", 2));
            decimal total = Bill(s, order).Total;
            PayRequest Cash(decimal amount, decimal tendered) => new PayRequest { Lines = { new PaymentLine { Method = "CASH", Amount = amount, Tendered = tendered } } };

            // Paying 10.00 against an 11.00 total is a mismatch, even though 20 is tendered.
            Assert.Equal("Error.PaymentMismatch", Error(() => Complete(s, order, Cash(total - 1, 20), s.Owner)));
            // Tendering 10.00 for an 11.00 cash amount is short.
            Assert.Equal("Error.TenderedLess", Error(() => Complete(s, order, Cash(total, total - 1), s.Owner)));
            // A request with no lines is refused.
            Assert.Equal("Error.PaymentRequired", Error(() => Complete(s, order, new PayRequest(), s.Owner)));

            // 20.00 tendered against 11.00 leaves the 9.00 change recorded on the payment.
            var paid = Complete(s, order, Cash(total, 20), s.Owner);

            Assert.Equal((11m, true, "PAID", "COMPLETED", "CASH"), (paid.TotalAmount, paid.Paid, paid.PaymentStatus, paid.Status, paid.PaymentMethod));
            var p = Assert.Single(paid.Payments);
            Assert.Equal((11m, 20m, 9m, "USD"), (p.Amount, p.TenderedAmount, p.ChangeAmount, p.Currency));
            Assert.Equal("AVAILABLE", Table(s, "4").Status);
            // Paying an order that is already completed is refused.
            Assert.Equal("Error.OrderAlreadyPaid", Error(() => Complete(s, order, Cash(total, 20), s.Owner)));
        }

        [Fact]
        public void ForeignCurrency_ConvertsTheTenderAtTheStoreRate()
        {
            using var s = new TestStore();
            var store = s.Services.Settings.Store;
            // At a rate of 1.1, 9 EUR tenders 9.90, which is short of 11.00; 20 EUR tenders 22.00,
            // leaving 11.00 change.
            store.ForeignCurrencies.Add(new ForeignCurrency { Code = "EUR", Rate = 1.1m });
            s.Services.Settings.SaveStore(store);
            var order = Send(s, null, ("101", 2));
            // PaymentMethod.Foreign builds the fx:EUR method key that is asserted below.
            var line = new PaymentLine { Method = PaymentMethod.Foreign("EUR"), Amount = Bill(s, order).Total, ForeignAmount = 9m };

            Assert.Equal("Error.TenderedLess", Error(() => Complete(s, order, new PayRequest { Lines = { line } }, s.Owner)));
            line.ForeignAmount = 20m;
            var p = Assert.Single(Complete(s, order, new PayRequest { Lines = { line } }, s.Owner).Payments);

            // The exchange rate is stored on the payment as text.
            Assert.Equal(("fx:EUR", "EUR", 20m, "1.1"), (p.PaymentMethod, p.Currency, p.ForeignAmount, p.ExchangeRate));
            Assert.Equal((11m, 22m, 11m), (p.Amount, p.TenderedAmount, p.ChangeAmount));
        }

        [Fact]
        public void Discount_NeedsAManagersApprovalWhenAWaiterTakesThePayment()
        {
            using var s = new TestStore();
            var waiter = Waiter(s);
            var order = Send(s, null, ("201", 1));
            // With the last argument true, 10 of 14.00 gives the 1.40 discount asserted below.
            var bill = Bill(s, order, OrderCalculator.DiscountAmount(14m, 10m, true));
            var req = new PayRequest { Discount = bill.Discount, Lines = { new PaymentLine { Method = "CASH", Amount = bill.Total } } };

            // A waiter alone may not apply a discount.
            Assert.Equal("Error.DiscountNeedsManager", Error(() => Complete(s, order, req, waiter)));
            // Naming the owner as approver lets the same waiter complete the payment, and the
            // approver is recorded on the order.
            req.DiscountApprovedBy = s.Owner;
            var paid = Complete(s, order, req, waiter);

            // Tax is charged on the net after the discount: 14.00 − 1.40 = 12.60, tax 1.26, total
            // 13.86.
            Assert.Equal((1.40m, 12.60m, 1.26m, 13.86m, "Owner"), (paid.DiscountAmount, paid.Subtotal - paid.DiscountAmount, paid.TaxAmount, paid.TotalAmount, paid.DiscountApprovedBy));
        }

        [Fact]
        public void Tip_IsAPercentOfNetPlusTaxAndAddsToTheTotal()
        {
            using var s = new TestStore();
            var order = Send(s, null, ("101", 2));
            var beforeTip = Bill(s, order);
            // The tip is 10 percent of the 10.00 net plus 1.00 tax, which is 1.10, bringing the
            // total to 12.10.
            var bill = Bill(s, order, 0, OrderCalculator.TipAmount(beforeTip.NetSubtotal + beforeTip.Tax, 10m));

            var paid = Complete(s, order, new PayRequest { Tip = bill.Tip, Lines = { new PaymentLine { Method = "CREDIT_CARD", Amount = bill.Total } } }, s.Owner);

            Assert.Equal((1.10m, 12.10m, "CREDIT_CARD"), (paid.TipAmount, paid.TotalAmount, paid.PaymentMethod));
            // A card payment records no tendered amount.
            Assert.Null(Assert.Single(paid.Payments).TenderedAmount);
        }

        [Fact]
        public void SplitBill_RecordsOnePaymentAndOneShareAGuest()
        {
            using var s = new TestStore();
            var order = Send(s, Table(s, "5").Id, ("101", 1), ("201", 1));
            decimal total = Bill(s, order).Total;
            // SplitEqually spreads 20.90 over three guests as 6.97, 6.97 and 6.96, with the spare
            // cent going to the earlier shares.
            var parts = OrderCalculator.SplitEqually(total, 3);
            // As SplitBillDialog.OnOk makes the lines.
            var req = new PayRequest { IsSplit = true };
            // Methods alternate by index over the first two entries of PaymentMethod.Single,
            // giving cash, card and cash for guests 1 to 3.
            req.Lines.AddRange(parts.Select((a, i) => new PaymentLine { Method = PaymentMethod.Single[i % 2], Amount = a, Nickname = "Guest " + (i + 1) }));

            var paid = Complete(s, order, req, s.Owner);

            // 5.00 + 14.00 = 19.00, plus 1.90 tax, gives 20.90; a split payment sets the order's
            // method to SPLIT_BILL.
            Assert.Equal((20.90m, "SPLIT_BILL"), (paid.TotalAmount, paid.PaymentMethod));
            // Only the first guest's payment is marked as the leader payment.
            Assert.Equal(new[] { (6.97m, "CASH", "Guest 1", true), (6.97m, "CREDIT_CARD", "Guest 2", false), (6.96m, "CASH", "Guest 3", false) },
                paid.Payments.OrderBy(p => p.ParticipantNickname).Select(p => (p.Amount, p.PaymentMethod, p.ParticipantNickname, p.IsLeaderPayment)));
            // Reads the stored share rows straight from the test database with Dapper.
            var shares = s.Db.Run(cn => cn.Query<SplitBillReference>("SELECT * FROM split_bill_references WHERE order_id = @id ORDER BY participant_nickname", new { id = order.Id }).AsList());
            Assert.Equal(new[] { 6.97m, 6.97m, 6.96m }, shares.Select(r => r.TotalShare));
            // The tax shares add back up to the order's 1.90 tax.
            Assert.Equal(1.90m, shares.Sum(r => r.TaxShare));
            Assert.All(shares, r => Assert.True(r.IsPaid));
        }

        [Fact]
        public void Member_RedeemsPointsAsADiscountAndEarnsOnTheNetAmount()
        {
            using var s = new TestStore();
            var member = new Member { Name = "Mia" };
            s.Services.Members.Save(member, s.Owner);
            s.Services.Members.AdjustPoints(member.Id, 500, "welcome", s.Owner);
            var order = Send(s, null, ("201", 2));
            var store = s.Services.Settings.Store;
            // Caps the redemption at 150 points and at whatever MaxRedeemable allows for a
            // 500-point balance on a 28.00 subtotal; the 1.50 discount asserted below is what 150
            // points are worth here.
            int redeem = System.Math.Min(150, Loyalty.MaxRedeemable(store, 500, 28m));
            var bill = Bill(s, order, Loyalty.RedeemAmount(store, redeem));
            // RedeemPoints starts at 700, more than the 500 held, so validation refuses it.
            var req = new PayRequest { Discount = bill.Discount, MemberId = member.Id, RedeemPoints = 700, Lines = { new PaymentLine { Method = "CASH", Amount = bill.Total } } };

            var waiter = Waiter(s);   // points alone need no manager
            Assert.Equal("Error.PointsNotEnough", Error(() => Complete(s, order, req, waiter)));
            req.RedeemPoints = redeem;
            var paid = Complete(s, order, req, waiter);

            // Net 28.00 − 1.50 = 26.50, tax 2.65, total 29.15; the 26 points earned follow from
            // the 26.50 net.
            Assert.Equal((1.50m, 29.15m, 150, 26, member.Id, "Mia"), (paid.DiscountAmount, paid.TotalAmount, paid.PointsRedeemed, paid.PointsEarned, paid.MemberId, paid.CustomerName));
            Assert.Null(paid.DiscountApprovedBy);
            var m = s.Services.Members.Get(member.Id);
            // The balance is 500 − 150 + 26 = 376, and this visit and its spend are counted.
            Assert.Equal((376, 29.15m, 1), (m.Points, m.TotalSpent, m.VisitCount));
            // The log lists the newest entry first, each with the balance after it.
            Assert.Equal(new[] { ("EARN", 26, 376), ("REDEEM", -150, 350), ("ADJUST", 500, 500) },
                s.Services.Members.PointLog(member.Id).Select(l => (l.LogType, l.Points, l.Balance)));
        }

        [Fact]
        public void Refund_NeedsAReasonAndTakesTheSaleAndThePointsBack()
        {
            using var s = new TestStore();
            var member = new Member { Name = "Rex" };
            s.Services.Members.Save(member, s.Owner);
            var order = Send(s, null, ("101", 2));
            // An unpaid order cannot be refunded.
            Assert.Equal("Error.NotPaid", Error(() => s.Services.Orders.Refund(order.Id, "wrong dish", s.Owner)));
            Complete(s, order, new PayRequest { MemberId = member.Id, Lines = { new PaymentLine { Method = "CASH", Amount = Bill(s, order).Total } } }, s.Owner);

            // A reason made only of whitespace counts as missing.
            Assert.Equal("Error.RefundReasonRequired", Error(() => s.Services.Orders.Refund(order.Id, " ", s.Owner)));
            var refunded = s.Services.Orders.Refund(order.Id, "wrong dish", s.Owner);

            Assert.Equal(("REFUNDED", "wrong dish", "Owner"), (refunded.PaymentStatus, refunded.RefundReason, refunded.RefundedBy));
            Assert.Equal("REFUNDED", Assert.Single(refunded.Payments).Status);
            // The refund takes the two breads back off the sold count.
            Assert.Equal(0, s.Services.Menu.ItemByCode("101").TotalSold);
            var m = s.Services.Members.Get(member.Id);
            // The points, spend and visit this order gave the member are all reversed, back to
            // zero.
            Assert.Equal((0, 0m, 0), (m.Points, m.TotalSpent, m.VisitCount));
            Assert.Equal("Error.AlreadyRefunded", Error(() => s.Services.Orders.Refund(order.Id, "again", s.Owner)));
        }
    }
}
