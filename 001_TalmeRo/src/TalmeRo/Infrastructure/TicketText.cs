/*
 * Builds a fresh set of receipt and kitchen-ticket labels from the language strings merged now.
 * Loc.SetLanguage calls it after switching dictionaries, so the printing service gets labels in
 * the new language.
 */
using GarraRia.Core.Printing;

namespace GarraRia.Infrastructure
{
    /// <summary>The strings printed on receipts and kitchen tickets, taken from the UI language so
    /// receipts print in the operator's language.</summary>
    public static class TicketText
    {
        public static TicketLabels Current()
        {
            // Each call reads the resources again, so the result matches the language at call
            // time, and a missing key prints as the key itself. The payment labels use the same
            // Payment.* keys as Loc.PaymentName.
            return new TicketLabels
            {
                Table = Loc.T("Ticket.Table"),
                Takeout = Loc.T("Ticket.Takeout"),
                Order = Loc.T("Ticket.Order"),
                Round = Loc.T("Ticket.Round"),
                Time = Loc.T("Ticket.Time"),
                Server = Loc.T("Ticket.Server"),
                Printer = Loc.T("Ticket.Printer"),
                Notes = Loc.T("Ticket.Notes"),
                Receipt = Loc.T("Ticket.Receipt"),
                Subtotal = Loc.T("Ticket.Subtotal"),
                Discount = Loc.T("Ticket.Discount"),
                Tax = Loc.T("Ticket.Tax"),
                Tip = Loc.T("Ticket.Tip"),
                Total = Loc.T("Ticket.Total"),
                PaidVia = Loc.T("Ticket.PaidVia"),
                Tendered = Loc.T("Ticket.Tendered"),
                Change = Loc.T("Ticket.Change"),
                SplitBill = Loc.T("Ticket.SplitBill"),
                Guest = Loc.T("Ticket.Guest"),
                TestPrint = Loc.T("Ticket.TestPrint"),
                TestOk = Loc.T("Ticket.TestOk"),
                Phone = Loc.T("Ticket.Phone"),
                Cash = Loc.T("Payment.CASH"),
                Card = Loc.T("Payment.CREDIT_CARD"),
                Qr = Loc.T("Payment.QR_PAY"),
                Other = Loc.T("Payment.OTHER")
            };
        }
    }
}
