/*
 * Defines the stored order records and the JSON snapshots kept inside them. Order is the header,
 * and OrderItem, Payment, CardCharge and SplitBillReference each point back to it through OrderId.
 * The Table attributes map each class to its table, while NotMapped members stay out of storage.
 * Tax detail, tax settings and chosen modifiers are kept as JSON text, and ParseList turns them
 * into TaxLine, TaxItem and SelectedModifier lists; ParseList never throws and falls back to an
 * empty list. Each new instance takes its Id from Ids.New and its creation timestamps from
 * Clock.Now.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarraRia.Core.Data;

namespace GarraRia.Core.Models
{
    // =========================
    // Header
    // =========================
    [Table("orders")]
    public class Order
    {
        /// <summary>
        /// Each new instance gets a fresh id when it is constructed, so an order has its key before
        /// it is saved; assigning Id replaces it.
        /// </summary>
        public string Id { get; set; } = Ids.New();

        public string MerchantId { get; set; }
        public string SessionId { get; set; }

        public string TableId { get; set; }
        public string TableNumber { get; set; }

        public string OrderNumber { get; set; }

        public string OrderType { get; set; } = "DINE_IN";

        /// <summary>
        /// These amounts are stored as given. Nothing in this class derives TotalAmount from the
        /// subtotal, tax, tip and discount, so the code that writes them has to keep them
        /// consistent.
        /// </summary>
        public decimal Subtotal { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TipAmount { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal TotalAmount { get; set; }

        /// <summary>Tax line detail as a <see cref="TaxLine"/> JSON array.</summary>
        public string TaxDetails { get; set; }

        /// <summary>Payment recording flag.</summary>
        public bool Paid { get; set; }
        /// <summary>
        /// Paid, PaymentMethod and PaidAt are columns separate from PaymentStatus, and nothing here
        /// keeps them in step.
        /// </summary>
        public string PaymentMethod { get; set; }
        public DateTime? PaidAt { get; set; }

        public string PaymentStatus { get; set; } = "PENDING";
        /// <summary>
        /// Status uses the OrderStatus constants and IsOpen delegates to OrderStatus.IsOpen.
        /// PaymentStatus is a free string, which IsRefunded compares case-sensitively with
        /// REFUNDED.
        /// </summary>
        public string Status { get; set; } = OrderStatus.Pending;

        /// <summary>Highest submission round already printed to the kitchen.</summary>
        public int LastPrintedRound { get; set; }

        public string KitchenNotes { get; set; }
        public string CustomerNotes { get; set; }

        public string CustomerName { get; set; }
        public string CustomerPhone { get; set; }
        public string CustomerEmail { get; set; }

        // Loyalty. MemberId is the member bound to the order.
        public string MemberId { get; set; }
        public int PointsEarned { get; set; }
        public int PointsRedeemed { get; set; }

        public string CancelledBy { get; set; }
        /// <summary>Manager who approved a discount (null when none needed).</summary>
        public string DiscountApprovedBy { get; set; }
        public DateTime? RefundedAt { get; set; }
        public string RefundedBy { get; set; }
        public string RefundReason { get; set; }

        public DateTime CreatedAt { get; set; } = Clock.Now;
        public string BusinessDate { get; set; }

        public string CreatedBy { get; set; }
        public string CreatedByName { get; set; }
        public int? GuestCount { get; set; }

        public DateTime? UpdatedAt { get; set; }
        public DateTime? DeletedAt { get; set; }

        // navigation
        [NotMapped] public List<OrderItem> Items { get; set; } = new List<OrderItem>();
        /// <summary>
        /// Items and Payments are not stored with the row and start empty. An order read without
        /// its lines therefore reports an ItemCount of 0 until they are filled in.
        /// </summary>
        [NotMapped] public List<Payment> Payments { get; set; } = new List<Payment>();

        /// <summary><see cref="TaxDetails"/> parsed into lines.</summary>
        [NotMapped] public List<TaxLine> TaxLines => TaxLine.ParseList(TaxDetails);

        [NotMapped] public bool IsRefunded => PaymentStatus == "REFUNDED";
        [NotMapped] public bool IsOpen => OrderStatus.IsOpen(Status);

        /// <summary>Sum of non-voided line quantities.</summary>
        [NotMapped]
        public int ItemCount => Items.Where(i => i.PreparationStatus != "CANCELLED").Sum(i => i.Quantity);

        /// <summary>The order number as the customer sees it: the last dash-separated segment when
        /// there are at least three segments and the last one is shorter than 8 characters, otherwise
        /// the last 8 characters upper-cased.</summary>
        [NotMapped]
        public string DisplayNumber
        {
            // Examples: OT-A-42 has three segments and a 2-character tail, so it shows 42 as
            // written, without upper-casing. A dashless ab12cd34ef shows its last 8 characters as
            // 12CD34EF. OT-123456789 has only two segments and shows 23456789. A null number shows
            // an empty string.
            get
            {
                var n = OrderNumber ?? "";
                var parts = n.Split('-');
                if (parts.Length >= 3 && parts[parts.Length - 1].Length < 8) return parts[parts.Length - 1];
                return (n.Length > 8 ? n.Substring(n.Length - 8) : n).ToUpperInvariant();
            }
        }
    }

    // =========================
    // Line item
    // =========================
    [Table("order_items")]
    public class OrderItem
    {
        public string Id { get; set; } = Ids.New();

        public string OrderId { get; set; }

        public string ItemId { get; set; }
        public string ParticipantId { get; set; }
        public string ParticipantNickname { get; set; }

        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public string ItemDescription { get; set; }
        public string ItemImageUrl { get; set; }

        public decimal UnitPrice { get; set; }
        public decimal ModifiersPrice { get; set; }

        /// <summary>
        /// Quantity defaults to 1. LineTotal is a stored value; this class does not compute it from
        /// UnitPrice, ModifiersPrice and Quantity.
        /// </summary>
        public int Quantity { get; set; } = 1;
        public decimal LineTotal { get; set; }

        /// <summary>Selected modifiers as a <see cref="SelectedModifier"/> JSON array.</summary>
        public string SelectedModifiers { get; set; }
        public string SpecialInstructions { get; set; }

        /// <summary>
        /// CANCELLED in this field marks a line as voided. IsVoided and Order.ItemCount both test
        /// for that exact, case-sensitive value.
        /// </summary>
        public string PreparationStatus { get; set; } = "PENDING";

        // Round tracking: each submission batch carries its own round number.
        public DateTime? SubmittedAt { get; set; } = Clock.Now;
        /// <summary>
        /// A line created without a round counts as round 1, which is above the LastPrintedRound of
        /// 0 that a new Order starts with.
        /// </summary>
        public int SubmissionRound { get; set; } = 1;

        /// <summary>Staff member who voided the line.</summary>
        public string VoidedBy { get; set; }

        public DateTime CreatedAt { get; set; } = Clock.Now;
        public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// Reparsed from SelectedModifiers on every read. Malformed or null JSON gives an empty
        /// list, and changes to the returned list are not kept, so updates have to be written back
        /// through SelectedModifier.ToJson.
        /// </summary>
        [NotMapped] public List<SelectedModifier> Modifiers => SelectedModifier.ParseList(SelectedModifiers);
        [NotMapped] public bool IsVoided => PreparationStatus == "CANCELLED";

        /// <summary>
        /// Joins the names with a comma and a space, e.g. Cheese and Bacon give Cheese, Bacon; no
        /// modifiers give an empty string.
        /// </summary>
        [NotMapped]
        public string ModifierText => string.Join(", ", Modifiers.Select(m => m.Name));
    }

    // =========================
    // Payment record
    // =========================
    [Table("payments")]
    public class Payment
    {
        public string Id { get; set; } = Ids.New();
        public string OrderId { get; set; }

        public string TransactionId { get; set; }
        public decimal Amount { get; set; }

        /// <summary>
        /// Null means the amount was not recorded. Nothing here ties ChangeAmount to TenderedAmount
        /// minus Amount.
        /// </summary>
        public decimal? TenderedAmount { get; set; }
        public decimal? ChangeAmount { get; set; }

        public string Currency { get; set; }
        public decimal? ForeignAmount { get; set; }
        /// <summary>
        /// The rate is kept as text, unlike ForeignAmount.
        /// </summary>
        public string ExchangeRate { get; set; }

        public string PaymentMethod { get; set; }
        public string CardBrand { get; set; }
        public string CardLastFour { get; set; }

        /// <summary>
        /// A new row defaults to COMPLETED and to a ProcessedAt of its creation time, so recording
        /// a failure means overwriting both.
        /// </summary>
        public string Status { get; set; } = "COMPLETED";
        public string FailureReason { get; set; }
        public DateTime? ProcessedAt { get; set; } = Clock.Now;

        // split-bill attribution: which participant's share this row covers
        public string ParticipantId { get; set; }
        public string ParticipantNickname { get; set; }
        public bool IsLeaderPayment { get; set; }

        public string ProviderResponse { get; set; }
        public DateTime CreatedAt { get; set; } = Clock.Now;
        public DateTime? UpdatedAt { get; set; }
    }

    // =========================
    // Terminal ticket of an external card charge. Manual = taken with no terminal ticket.
    // =========================
    [Table("card_charges")]
    public class CardCharge
    {
        /// <summary>
        /// String values for Status below, which starts as Pending; ResolvedAt stays null until
        /// something sets it.
        /// </summary>
        public const string Pending = "PENDING";
        public const string Settled = "SETTLED";
        public const string Refunded = "REFUNDED";
        public const string Manual = "MANUAL";

        public string Id { get; set; } = Ids.New();
        public string OrderId { get; set; }
        public string OrderNumber { get; set; }

        public decimal Amount { get; set; }
        public string Currency { get; set; }
        public string PaymentMethod { get; set; }

        public string TransactionId { get; set; }
        public string Provider { get; set; }
        public string CardBrand { get; set; }
        public string CardLastFour { get; set; }

        public string Status { get; set; } = Pending;
        public string Note { get; set; }
        public string OperatorName { get; set; }
        public DateTime CreatedAt { get; set; } = Clock.Now;
        public DateTime? ResolvedAt { get; set; }
    }

    // =========================
    // Stable split-bill references
    // =========================
    [Table("split_bill_references")]
    public class SplitBillReference
    {
        public string Id { get; set; } = Ids.New();
        public string OrderId { get; set; }

        public string ParticipantId { get; set; }
        public string ParticipantNickname { get; set; }

        /// <summary>
        /// The four shares are stored as given. Nothing here checks that TotalShare equals Subtotal
        /// plus TaxShare plus TipShare.
        /// </summary>
        public decimal Subtotal { get; set; }
        public decimal TaxShare { get; set; }
        public decimal TipShare { get; set; }
        public decimal TotalShare { get; set; }

        public bool IsPaid { get; set; }
        public bool PaidByLeader { get; set; }

        public DateTime CreatedAt { get; set; } = Clock.Now;
    }

    /// <summary>
    /// One tax or fee (name + percentage/fixed value).
    /// Settings store the editable taxes/fees lists as JSON of these.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class TaxItem
    {
        public const string Percentage = "PERCENTAGE";
        public const string Fixed = "FIXED";

        /// <summary>
        /// The DataMember names are the keys in the stored JSON. Renaming a property changes
        /// nothing there, but changing a Name leaves values saved under the old key unread.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "name")] public string Name { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "value")] public decimal Value { get; set; }
        /// <summary>PERCENTAGE or FIXED.</summary>
        [System.Runtime.Serialization.DataMember(Name = "type")] public string Type { get; set; } = Percentage;
        /// <summary>License number for this tax.</summary>
        [System.Runtime.Serialization.DataMember(Name = "license_number")] public string LicenseNumber { get; set; }

        /// <summary>
        /// Only FIXED, in any letter case, counts as fixed; PERCENTAGE, null or any unknown type
        /// counts as a percentage.
        /// </summary>
        public bool IsPercentage => !string.Equals(Type, Fixed, StringComparison.OrdinalIgnoreCase);

        public static List<TaxItem> ParseList(string json)
        {
            // Any exception from Json.Deserialize, and a null result, both yield an empty list, so
            // bad stored JSON reads as no taxes rather than as an error.
            try { return Json.Deserialize<List<TaxItem>>(json) ?? new List<TaxItem>(); }
            catch (Exception) { return new List<TaxItem>(); }
        }

        /// <summary>
        /// A null sequence is serialized as an empty list.
        /// </summary>
        public static string ToJson(IEnumerable<TaxItem> taxes)
            => Json.Serialize((taxes ?? Enumerable.Empty<TaxItem>()).ToList());
    }

    /// <summary>
    /// The realised tax detail of an order or payment: name, currency amount, and the rate when
    /// known. Persisted as a JSON array in a single text column.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class TaxLine
    {
        [System.Runtime.Serialization.DataMember(Name = "name")] public string Name { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "amount")] public decimal Amount { get; set; }
        /// <summary>
        /// Null when no rate is recorded for the line.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "rate")] public decimal? Rate { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "type")] public string Type { get; set; }

        /// <summary>
        /// Falls back the same way as TaxItem.ParseList: malformed or missing JSON gives an empty
        /// list, never an exception.
        /// </summary>
        public static List<TaxLine> ParseList(string json)
        {
            try { return Json.Deserialize<List<TaxLine>>(json) ?? new List<TaxLine>(); }
            catch (Exception) { return new List<TaxLine>(); }
        }

        public static string ToJson(IEnumerable<TaxLine> lines)
            => Json.Serialize((lines ?? Enumerable.Empty<TaxLine>()).ToList());
    }

    /// <summary>
    /// A modifier selected on an order line. Persisted as a JSON array in a single text column
    /// (a denormalised snapshot, so later menu edits do not rewrite history).
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class SelectedModifier
    {
        [System.Runtime.Serialization.DataMember(Name = "name")] public string Name { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "price_adjustment")] public decimal PriceAdjustment { get; set; }

        public static List<SelectedModifier> ParseList(string json)
        {
            try { return Json.Deserialize<List<SelectedModifier>>(json) ?? new List<SelectedModifier>(); }
            catch (Exception) { return new List<SelectedModifier>(); }
        }

        public static string ToJson(IEnumerable<SelectedModifier> mods)
            => Json.Serialize((mods ?? Enumerable.Empty<SelectedModifier>()).ToList());
    }
}
