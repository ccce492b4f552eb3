/*
 * Tries to give back each card charge through the configured card terminal and records the outcome
 * of each one through the order service. A charge goes to the returned manual list when no
 * terminal is configured, when it has no transaction id, when the terminal reports failure, or
 * when the refund call throws. Each entry is the Describe label, plus the reason when the terminal
 * or exception supplied one. Charges are handled one at a time, each refund awaited before the
 * next starts, and Resolve marks each charge REFUNDED or MANUAL.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GarraRia.Core.Common;
using GarraRia.Core.Models;
using GarraRia.Core.Payments;

namespace GarraRia.Infrastructure
{
    /// <summary>Giving back the money of card payments that were taken but whose orders will not be settled.</summary>
    public static class CardChargeRefunds
    {
        /// <summary>Gives back each charge; returns the ones that have to be refunded by hand
        /// (no card terminal, no transaction id, or the terminal refused).</summary>
        public static async Task<List<string>> GiveBackAsync(IEnumerable<CardCharge> charges)
        {
            var manual = new List<string>();
            // Read once before the loop, so every charge in this call uses the same terminal, or
            // all of them go to the manual list when it is null.
            var terminal = CardTerminals.Current;
            foreach (var charge in charges)
            {
                var label = Describe(charge);
                if (terminal == null || string.IsNullOrEmpty(charge.TransactionId))
                {
                    // No card terminal or no transaction id: it stays for a manual return.
                    manual.Add(label);
                    Resolve(charge, "MANUAL",
                        terminal == null ? "No card terminal" : "No transaction id");
                    continue;
                }
                try
                {
                    // The idempotency key depends only on the transaction id, so a repeated refund
                    // of the same charge sends the same key. When neither the charge nor the
                    // merchant has a currency, null is sent.
                    var result = await terminal.RefundAsync(new CardRefundRequest
                    {
                        PaymentId = charge.TransactionId,
                        Amount = charge.Amount,
                        Currency = charge.Currency ?? AppHost.Merchant?.CurrencyCode,
                        IdempotencyKey = "void-" + charge.TransactionId,
                        Reason = "Bill not settled"
                    }, CancellationToken.None);
                    Log.Info($"Refund unsettled card payment {charge.TransactionId} {charge.Amount}: "
                             + (result.Success ? "ok " + result.RefundId : result.Message));
                    if (result.Success)
                        Resolve(charge, "REFUNDED", result.RefundId);
                    else
                    {
                        manual.Add(label + " – " + result.Message);
                        Resolve(charge, "MANUAL", result.Message);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Refund unsettled card payment " + charge.TransactionId, ex);
                    manual.Add(label + " – " + ex.Message);
                    Resolve(charge, "MANUAL", ex.Message);
                }
            }
            return manual;
        }

        /// <summary>
        /// For example, order "A12" with last four "4242" gives "A12  " + the money text + "
        /// ****4242"; either part is dropped when empty.
        /// </summary>
        public static string Describe(CardCharge charge) =>
            (string.IsNullOrEmpty(charge.OrderNumber) ? "" : charge.OrderNumber + "  ")
            + Loc.Money(charge.Amount)
            + (string.IsNullOrEmpty(charge.CardLastFour) ? "" : " ****" + charge.CardLastFour);

        private static void Resolve(CardCharge charge, string status, string note)
        {
            // A charge without an id is not recorded, though it still appears in the manual list
            // when it went there.
            if (string.IsNullOrEmpty(charge.Id)) return;
            try { AppHost.Services.Orders.ResolveCardCharge(charge.Id, status, note); }
            catch (Exception ex) { Log.Error("Resolve card charge " + charge.Id, ex); }
        }
    }
}
