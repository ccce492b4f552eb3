/*
 * Holds the receipt wording as plain public string fields with English defaults that callers may
 * overwrite, and turns a stored payment-method string into the matching label through MethodName.
 */
using GarraRia.Core.Models;

namespace GarraRia.Core.Printing
{
    /// <summary>
    /// The words on a receipt. Defaults are English; they may be replaced so a ticket
    /// comes out in the restaurant's own language.
    /// </summary>
    public class TicketLabels
    {
        public string Table = "TABLE", Takeout = "TAKEOUT", Order = "Order", Round = "ROUND";
        public string Time = "Time", Server = "Server", Printer = "Printer", Notes = "Notes";
        public string Receipt = "RECEIPT", Subtotal = "Subtotal", Discount = "Discount", Tax = "Tax", Tip = "Tip";
        public string Total = "TOTAL", PaidVia = "Paid via", Tendered = "Tendered", Change = "Change";
        public string SplitBill = "SPLIT BILL", Guest = "Guest", TestPrint = "TEST PRINT";
        public string TestOk = "If you can read this, the printer works.", Phone = "Tel";
        public string Cash = "Cash", Card = "Card", Qr = "QR pay", Other = "Other";

        public string MethodName(string method)
        {
            switch (method)
            {
                case PaymentMethod.Cash:  return Cash;
                case PaymentMethod.Card:  return Card;
                case PaymentMethod.Qr:    return Qr;
                // A split payment prints the SplitBill heading rather than a method name of its
                // own.
                case PaymentMethod.Split:  return SplitBill;
            }
            // A method outside the four constants that PaymentMethod.IsForeign accepts prints as
            // the Cash label followed by its ForeignCode in parentheses.
            if (PaymentMethod.IsForeign(method)) return Cash + " (" + PaymentMethod.ForeignCode(method) + ")";
            // Any other value, unknown or empty, falls back to the Other label instead of printing
            // the raw string.
            return Other;
        }
    }
}
