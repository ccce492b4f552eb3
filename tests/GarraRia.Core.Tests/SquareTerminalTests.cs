/*
 * Drives SquareTerminal against SquareServerStub, an HttpMessageHandler that answers the
 * terminal's Square requests, and then ties a terminal charge to an order. Each test builds its
 * terminal through Terminal, which sets the sandbox environment, the access token, the location
 * made in the constructor, a device id and a five-millisecond poll interval. A charge ends
 * approved, canceled or failed. The later tests record the charge against an order with
 * RecordCardCharge and check that it stays pending until Pay settles it or ResolveCardCharge
 * closes it after a refund.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using GarraRia.Core.Devices;
using GarraRia.Core.Models;
using GarraRia.Core.Payments;
using GarraRia.Core.Services;
using GarraRia.Stubs;
using Xunit;

namespace GarraRia.Core.Tests
{
    public class SquareTerminalTests
    {
        /// <summary>
        /// "sandbox-token" is the token this server accepts; a terminal built with any other token
        /// is rejected.
        /// </summary>
        private readonly SquareServerStub _square = new SquareServerStub("sandbox-token");
        private readonly string _location;

        public SquareTerminalTests()
        {
            _location = _square.AddLocation("Main Street", "USD");
        }

        private SquareTerminal Terminal(string token = "sandbox-token", string deviceId = "device:TEST", HttpMessageHandler handler = null)
        {
            var values = new Dictionary<string, string>
            {
                { SquareTerminal.OptEnvironment, SquareTerminal.Sandbox }, { SquareTerminal.OptAccessToken, token },
                { SquareTerminal.OptLocationId, _location }, { SquareTerminal.OptDeviceId, deviceId }
            };
            var setup = new DeviceSetup(DeviceRoles.CardTerminal, new DeviceProfile { Id = SquareTerminal.Id, Name = "Square", Driver = SquareTerminal.Id }, values);
            // A handler passed in replaces the server, as the unreachable test does; the short
            // PollInterval keeps status polling fast.
            return new SquareTerminal(setup, handler ?? _square) { PollInterval = TimeSpan.FromMilliseconds(5) };
        }

        private static CardChargeRequest Charge(decimal amount)
        {
            // The currency is given in lower case, and each charge gets a new idempotency key.
            return new CardChargeRequest { Amount = amount, Currency = "usd", IdempotencyKey = Guid.NewGuid().ToString(), ReferenceId = "T1-0001" };
        }

        [Fact]
        public async Task ChargeCompletesApprovedWithTheCard()
        {
            // The presented card's brand and last four come back as the text "Mastercard
            // ****4444".
            _square.PresentCard("MASTERCARD", "4444");
            var result = await Terminal().ChargeAsync(Charge(12.34m), null, CancellationToken.None);

            Assert.Equal(CardTerminalStatus.Approved, result.Status);
            Assert.NotNull(result.PaymentId);
            Assert.Equal("Mastercard ****4444", result.CardText);
        }

        [Fact]
        public async Task StopDuringChargeCancelsTheCheckout()
        {
            var seen = new List<CardTerminalStatus>();
            // No card is presented here, and the token cancels the charge after 100 milliseconds.
            using (var stop = new CancellationTokenSource(TimeSpan.FromMilliseconds(100)))
            {
                var result = await Terminal().ChargeAsync(Charge(5m), new Progress(seen), stop.Token);
                Assert.Equal(CardTerminalStatus.Canceled, result.Status);
            }
            // Progress must have reported Canceling on the way to the Canceled result.
            Assert.Contains(CardTerminalStatus.Canceling, seen);
        }

        [Fact]
        public async Task RefundReturnsACompletedPaymentOnlyOnce()
        {
            _square.PresentCard("VISA", "1111");
            var terminal = Terminal();
            var charged = await terminal.ChargeAsync(Charge(12.34m), null, CancellationToken.None);

            var refund = await terminal.RefundAsync(new CardRefundRequest { PaymentId = charged.PaymentId, Amount = 12.34m, Currency = "USD", Reason = "Wrong table" }, CancellationToken.None);
            Assert.True(refund.Success);
            Assert.NotNull(refund.RefundId);

            // Once the full 12.34 has gone back, even one more cent is refused, and the message
            // says the amount exceeds what is left.
            var again = await terminal.RefundAsync(new CardRefundRequest { PaymentId = charged.PaymentId, Amount = 0.01m, Currency = "USD" }, CancellationToken.None);
            Assert.False(again.Success);
            Assert.Contains("exceeds", again.Message);
        }

        [Fact]
        public async Task RejectedRequestFailsWithSquaresDetail()
        {
            // A token the server does not know yields Failed, with Square's own error detail as
            // the message.
            var result = await Terminal(token: "revoked").ChargeAsync(Charge(5m), null, CancellationToken.None);

            Assert.Equal(CardTerminalStatus.Failed, result.Status);
            Assert.Equal("This request could not be authorized.", result.Message);
        }

        [Fact]
        public async Task UnreachableSquareFails_SoTheRetryMayTakeAFreshKey()
        {
            // Nothing reached Square, so nothing can have been charged: Failed, not Unknown.
            var refused = new SocketsHttpHandler { ConnectCallback = (c, t) => throw new SocketException((int)SocketError.ConnectionRefused) };
            // The handler fails every connect with ConnectionRefused, so no request leaves the
            // machine.
            var result = await Terminal(handler: refused).ChargeAsync(Charge(5m), null, CancellationToken.None);

            Assert.Equal(CardTerminalStatus.Failed, result.Status);
        }

        [Fact]
        public async Task LocationsLookupAndPairing()
        {
            // An inactive location is added so the lookup has something to leave out.
            _square.AddLocation("Closed branch", "USD", "INACTIVE");
            // No device id is needed for lookup or pairing.
            var terminal = Terminal(deviceId: null);

            var locations = await terminal.LookupAsync(SquareTerminal.LookupLocations, CancellationToken.None);
            var only = Assert.Single(locations);
            Assert.Equal(_location, only.Value);
            // Labels read as the location name followed by its currency in parentheses.
            Assert.Equal("Main Street (USD)", only.Label);

            var pairing = await terminal.StartPairingAsync("Till 1", CancellationToken.None);
            Assert.False(pairing.Paired);
            // Pairing the code on the server side turns the next check from unpaired to paired and
            // returns the new device id.
            string deviceId = _square.Pair(pairing.Code);
            var paired = await terminal.CheckPairingAsync(pairing.Id, CancellationToken.None);
            Assert.True(paired.Paired);
            Assert.Equal(deviceId, paired.Value);
        }

        [Fact]
        public async Task TestChecksTheLocationAndItsCurrency()
        {
            var terminal = Terminal();
            // The currency is compared without regard to case, and the location's label is
            // returned.
            Assert.Equal("Main Street (USD)", await terminal.TestAsync("usd", CancellationToken.None));

            var ex = await Assert.ThrowsAsync<CardTerminalException>(() => terminal.TestAsync("EUR", CancellationToken.None));
            // A currency the location does not use throws, and the message names the location's
            // own currency.
            Assert.Contains("uses USD", ex.Message);
        }

        /// <summary>As PaymentView.ChargeOnTerminal fills the line, and PaymentViewModel records the charge before the bill commits.</summary>
        private async Task<(Order Order, PaymentLine Line, CardCharge Charge)> ChargeBill(TestStore s)
        {
            // The charge amount is the order's preview total, so the card charge matches what the
            // bill shows.
            var order = OrderTests.Send(s, null, ("101", 2));
            var line = new PaymentLine { Method = "CREDIT_CARD", Amount = s.Services.Orders.Preview(order, 0, 0).Total };
            _square.PresentCard("VISA", "1111");
            var terminal = Terminal();
            var result = await terminal.ChargeAsync(new CardChargeRequest { Amount = line.Amount, Currency = s.Services.Settings.Merchant.CurrencyCode, IdempotencyKey = Guid.NewGuid().ToString() }, null, CancellationToken.None);
            // The charge's payment id, driver and card details are copied onto the payment line,
            // which the pending-charge tests later hand to Pay.
            line.TransactionId = result.PaymentId;
            line.Provider = terminal.Setup.Profile.Driver;
            line.CardBrand = result.CardBrand;
            line.CardLastFour = result.Last4;
            // RecordCardCharge stores the charge before any payment exists, so it is pending from
            // here on.
            return (order, line, s.Services.Orders.RecordCardCharge(order.Id, line, s.Owner));
        }

        [Fact]
        public async Task CardChargeOfAnUnpaidBill_StaysPendingUntilThePaySettlesIt()
        {
            using var s = new TestStore();
            var (order, line, charge) = await ChargeBill(s);

            var pending = Assert.Single(s.Services.Orders.PendingCardCharges());
            // The pending row carries the operator's display name, "Owner", and 11 is the preview
            // total of that order.
            Assert.Equal((charge.Id, order.OrderNumber, 11m, "USD", "VISA", "1111", "Owner"),
                (pending.Id, pending.OrderNumber, pending.Amount, pending.Currency, pending.CardBrand, pending.CardLastFour, pending.OperatorName));
            // An order with a pending card charge cannot be cancelled.
            Assert.Equal("Error.CardChargePending", Assert.Throws<BusinessException>(() => s.Services.Orders.Cancel(order.Id, "left", s.Owner)).Message);

            // Paying with the same line settles the charge.
            s.Services.Orders.Pay(order.Id, new PayRequest { Lines = { line } }, s.Owner);
            Assert.Empty(s.Services.Orders.PendingCardCharges());
        }

        [Fact]
        public async Task PendingChargeGivenBack_IsResolvedOnceAndNoLongerHoldsTheOrder()
        {
            using var s = new TestStore();
            var (order, _, charge) = await ChargeBill(s);

            // As CardChargeRefunds.GiveBackAsync gives back what MainWindow finds pending.
            var refund = await Terminal().RefundAsync(new CardRefundRequest { PaymentId = charge.TransactionId, Amount = charge.Amount, Currency = charge.Currency, IdempotencyKey = "void-" + charge.TransactionId, Reason = "Bill not settled" }, CancellationToken.None);
            // The refund's idempotency key is built from the payment id, so giving the same charge
            // back twice sends the same key.
            Assert.True(refund.Success);
            // SETTLED is not a status this call accepts, and it throws ArgumentOutOfRangeException
            // rather than a BusinessException.
            Assert.Throws<ArgumentOutOfRangeException>(() => s.Services.Orders.ResolveCardCharge(charge.Id, "SETTLED"));
            s.Services.Orders.ResolveCardCharge(charge.Id, "REFUNDED", refund.RefundId);
            // The second resolve changes nothing: the row keeps REFUNDED with the refund id as its
            // note.
            s.Services.Orders.ResolveCardCharge(charge.Id, "MANUAL", "again");

            Assert.Empty(s.Services.Orders.PendingCardCharges());
            Assert.Equal(("REFUNDED", refund.RefundId), s.Db.Run(cn => cn.QuerySingle<(string, string)>("SELECT status, note FROM card_charges WHERE id = @id", new { id = charge.Id })));
            // With the charge resolved, the order can now be cancelled.
            s.Services.Orders.Cancel(order.Id, "left", s.Owner);
        }

        /// <summary>Records synchronously (System.Progress posts to the pool).</summary>
        private sealed class Progress : IProgress<CardTerminalProgress>
        {
            /// <summary>
            /// This list is shared with the test body, and Report locks it because reports may
            /// arrive on other threads.
            /// </summary>
            private readonly List<CardTerminalStatus> _seen;
            public Progress(List<CardTerminalStatus> seen) { _seen = seen; }
            public void Report(CardTerminalProgress value) { lock (_seen) _seen.Add(value.Status); }
        }
    }
}
