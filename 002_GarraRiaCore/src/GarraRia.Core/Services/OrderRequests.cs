using System.Collections.Generic;
using GarraRia.Core.Models;

namespace GarraRia.Core.Services
{
    /// <summary>One requested item line for an order submit.</summary>
    public class NewOrderLine
    {
        public string ItemId { get; set; }
        /// <summary>
        /// Defaults to one, so a request without a quantity still orders one.
        /// </summary>
        public int Quantity { get; set; } = 1;
        public string Notes { get; set; }

        /// <summary>Chosen modifier-option ids (if any).</summary>
        public List<string> OptionIds { get; set; } = new List<string>();
    }

    /// <summary>Result of a submit, so the UI knows what round was fired for kitchen.</summary>
    public class OrderSubmitResult
    {
        public Order Order { get; set; }
        /// <summary>True if these lines were added to an existing open parked order.</summary>
        public bool IsAppended { get; set; }
        /// <summary>Round number assigned to this send.</summary>
        public int Round { get; set; }
    }

    /// <summary>One payment tender for a settle.</summary>
    public class PaymentLine
    {
        /// <summary>CASH | CARD | OTHER.</summary>
        public string Method { get; set; } = PaymentMethod.Cash;
        /// <summary>
        /// Amount is what counts toward the bill. Tendered is used only to show change and may be
        /// higher.
        /// </summary>
        public decimal Amount { get; set; }          // order currency applied to the bill
        public decimal? Tendered { get; set; }       // cash handed over (display change)
        /// <summary>
        /// ForeignAmount is kept for the receipt. Amount stays in the order's currency.
        /// </summary>
        public decimal? ForeignAmount { get; set; }  // optional native-foreign amount
        public string Nickname { get; set; }
        public string TransactionId { get; set; }    // card auth code / manual ref
        public string Provider { get; set; }
        public string CardBrand { get; set; }
        public string CardLastFour { get; set; }
    }

    /// <summary>Everything a settle needs besides the lines themselves.</summary>
    public class PayRequest
    {
        public List<PaymentLine> Lines { get; set; } = new List<PaymentLine>();
        /// <summary>
        /// Discount and tip default to zero, which means none applied.
        /// </summary>
        public decimal Discount { get; set; } = 0m;
        public decimal Tip { get; set; } = 0m;
        /// <summary>
        /// IsSplit marks the settle as a split bill, which the receipt prints per participant.
        /// </summary>
        public bool IsSplit { get; set; } = false;
        /// <summary>Loyalty member to attribute to this sale (null = unattributed).</summary>
        public string MemberId { get; set; } = null;
        /// <summary>Points to redeem. 0 = none.</summary>
        public int RedeemPoints { get; set; } = 0;
        /// <summary>User who approved the discount.</summary>
        public User DiscountApprovedBy { get; set; } = null;
    }
}
