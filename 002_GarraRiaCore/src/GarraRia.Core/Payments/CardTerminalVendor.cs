using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace GarraRia.Core.Payments
{
    /// <summary>
    /// Detail carries the provider's raw status text, for example "IN_PROGRESS".
    /// </summary>
    public class CardTerminalProgress
    {
        public CardTerminalStatus Status { get; set; }
        public string Detail { get; set; }
    }

    /// <summary>Parameters for one card transaction, in the payment terminal's currency.</summary>
    public class CardChargeRequest
    {
        public decimal Amount { get; set; }
        /// <summary>ISO 4217 when known.</summary>
        public string Currency { get; set; }
        /// <summary>
        /// Unique key per charge.
        /// </summary>
        public string IdempotencyKey { get; set; }
        /// <summary>
        /// Receipt note.
        /// </summary>
        public string Note { get; set; }
        /// <summary>
        /// Order reference. Optional.
        /// </summary>
        public string ReferenceId { get; set; }
    }

    public class CardChargeResult
    {
        public CardTerminalStatus Status { get; set; }
        public string PaymentId { get; set; }
        public string CardBrand { get; set; }
        public string Last4 { get; set; }
        public string Message { get; set; }

        public bool IsApproved => Status == CardTerminalStatus.Approved;

        /// <summary>"VISA **** 1234", or blank when the payment terminal reported no card.</summary>
        public string CardText => string.Join(" ", new[] { CardBrand, Last4 == null ? null : "****" + Last4 }
            .Where(s => !string.IsNullOrEmpty(s)));
    }

    public class CardRefundRequest
    {
        /// <summary>
        /// Identifies the charge to refund.
        /// </summary>
        public string PaymentId { get; set; }
        public decimal Amount { get; set; }
        public string Currency { get; set; }
        /// <summary>See <see cref="CardChargeRequest.IdempotencyKey"/>.</summary>
        public string IdempotencyKey { get; set; }
        public string Reason { get; set; }
    }

    public class CardRefundResult
    {
        public bool Success { get; set; }
        public string RefundId { get; set; }
        public string Message { get; set; }
    }

    public class CardTerminalException : Exception
    {
        public CardTerminalException(string message, Exception inner = null) : base(message, inner) { }
        /// <summary>
        /// This is set only when Square answered with a non-success status. It stays null for
        /// network errors and for checks made before any request.
        /// </summary>
        public int? HttpStatus { get; set; }
    }

    /// <summary>
    /// Remembering, on the payment itself, which payment terminal took it — as a trailing
    /// <c>[provider:id]</c> tag after the card text.
    /// </summary>
    public static class CardTerminalReference
    {
        // [provider:id] at the end of the text. Case-insensitive.
        private static readonly Regex Pattern = new Regex(
            @"\s*\[([a-z0-9_.-]+):([^\]\s]+)\]\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// The card text followed by the <c>[provider:id]</c> tag.
        /// </summary>
        public static string Format(string providerId, CardChargeResult result)
        {
            // Example: brand "VISA" with last four "1234" gives "VISA ****1234 [card.square:abc]".
            // With no card text the result is only the tag.
            var cardText = result.CardText;
            var tag = "[" + providerId + ":" + result.PaymentId + "]";
            return string.IsNullOrEmpty(cardText) ? tag : cardText + " " + tag;
        }

        public static bool TryParse(string reference, out string providerId, out string paymentId)
        {
            providerId = paymentId = null;
            if (string.IsNullOrEmpty(reference)) return false;
            // The pattern is anchored at the end, so only a trailing tag is found. Ids containing
            // whitespace or ']' never match, so they cannot round-trip.
            var m = Pattern.Match(reference);
            if (!m.Success) return false;
            // The provider part allows only letters, digits, '_', '.' and '-', in any case.
            providerId = m.Groups[1].Value;
            paymentId = m.Groups[2].Value;
            return true;
        }

        /// <summary>
        /// <para>The operator-visible reference: the text without its trailing tag.</para>
        /// </summary>
        public static string Display(string reference)
            => string.IsNullOrEmpty(reference) ? reference :
               Pattern.Replace(reference, "");
    }

    /// <summary>
    /// Amounts in a currency's smallest unit.
    /// </summary>
    public static class MinorUnits
    {
        /// <summary>
        /// Currencies not known to have no decimals use two.
        /// </summary>
        public static long From(decimal amount, string currency)
            => (long)Math.Round(amount * (Digits(currency) == 0 ? 1m : 100m), 0, MidpointRounding.AwayFromZero);

        /// <summary>
        /// This is the inverse of From. From(12.345m, "EUR") rounds 1234.5 away from zero to 1235,
        /// and To(1235, "EUR") gives 12.35. For JPY, 500 stays 500 both ways.
        /// </summary>
        public static decimal To(long minor, string currency)
            => Digits(currency) == 0 ? minor : minor / 100m;

        /// <summary>An amount without a currency counts as two decimals.</summary>
        public static int Digits(string currency) => ZeroDecimal.Contains(currency ?? "") ? 0 : 2;

        /// <summary>
        /// The comparison ignores case, so "jpy" counts as zero-decimal. A null currency is looked
        /// up as "", which is not in the set, so it gets two decimals.
        /// </summary>
        private static readonly HashSet<string> ZeroDecimal = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "JPY", "KRW", "VND", "CLP", "ISK", "PYG", "UGX", "XAF", "XOF", "XPF", "BIF", "DJF", "GNF", "KMF", "RWF", "VUV" };
    }
}
