/*
 * Turns orders, store settings and printer records into ESC/POS byte streams for kitchen tickets,
 * customer receipts, test pages and a bare drawer pulse. Each method creates its own EscPosWriter
 * from the printer's character set and the given width. It then issues alignment, bold, size and
 * text calls in print order and returns ToBytes. Emphasis is switched on before each heading or
 * total and switched back off after it. Dates and money use the invariant culture, while all words
 * come from TicketLabels.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GarraRia.Core.Models;
using GarraRia.Core.Pricing;

namespace GarraRia.Core.Printing
{
    /// <summary>
    /// מחבר אובייקטי הדומיין לבייטים שנשלחים אל המדפסת. אין כאן שום דבר ספציפי לחומרה.
    ///
    /// כל אחד מקבל רוחב שורה (<c>width</c>) ורשימת <see cref="TicketLabels"/> מקומיות —
    /// הליבה לא יודעת עברית, ערבית או איזו מדינה.
    /// </summary>
    public static class Tickets
    {
        /// <summary>
        /// Prints only non-voided items whose SubmissionRound is listed in rounds. Rounds are taken
        /// in ascending order, and a round number listed twice prints its section twice.
        /// </summary>
        public static byte[] Kitchen(Order order, IReadOnlyList<int> rounds, Printer printer, TicketLabels t, int width)
        {
            var w = new EscPosWriter(printer.CharacterSet, width);
            w.AlignTo(Align.Center).Bold(true).Size(2);
            // A null TableId marks takeout. Otherwise the heading reads, for example, "Table 12".
            w.Line(order.TableId == null ? t.Takeout : $"{t.Table} {order.TableNumber}");
            w.Size(1).Bold(false);
            w.Line($"{t.Order} #{order.DisplayNumber}");
            // The time printed is the moment of printing from Clock.Now, not when the order was
            // created.
            w.Line($"{t.Time}: {Clock.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}");
            if (!string.IsNullOrWhiteSpace(order.CreatedByName)) w.Line($"{t.Server}: {order.CreatedByName}");
            w.AlignTo(Align.Left).Rule();

            // כל סיבוב בנפרד — המטבח צריך לראות מה *חדש* ומה כבר יצא בסיבוב קודם.
            foreach (var round in rounds.OrderBy(r => r))
            {
                w.Bold(true).Line($"[ {t.Round} {round} ]").Bold(false);
                // A round with no matching items still prints its heading and a blank line.
                var lines = order.Items.Where(i => i.SubmissionRound == round && !i.IsVoided);
                foreach (var it in lines)
                {
                    // A code appears in brackets only when one is set, as in "2 x [B12] Burger".
                    var code = string.IsNullOrWhiteSpace(it.ItemCode) ? "" : "[" + it.ItemCode + "] ";
                    w.Bold(true).Size(2).Line($"{it.Quantity} x {code}{it.ItemName}").Size(1).Bold(false);
                    // Modifiers are listed without prices, since the kitchen ticket carries no
                    // money.
                    foreach (var m in it.Modifiers) w.Line("   + " + m.Name);
                    if (!string.IsNullOrWhiteSpace(it.SpecialInstructions))
                        w.Wrapped("   ! " + it.SpecialInstructions);
                }
                w.Line("");
            }

            // The notes block, with its rule and heading, appears only when the notes are not
            // blank.
            if (!string.IsNullOrWhiteSpace(order.KitchenNotes))
            {
                w.Rule().Bold(true).Line(t.Notes + ":").Bold(false);
                w.Wrapped(order.KitchenNotes);
            }
            w.Rule();
            w.Cut();
            return w.ToBytes();
        }

        /// <summary>
        /// Every total comes from the stored order fields, so the receipt prints what was saved and
        /// recomputes nothing.
        /// </summary>
        public static byte[] Receipt(Order order, Merchant merchant, StoreSettings store,
                                     string symbol, Printer printer, TicketLabels t, int width, bool openDrawer)
        {
            // Money.Format puts the minus sign before the symbol, so -5 with "$" prints as
            // "-$5.00".
            string M(decimal x) => Money.Format(x, symbol, CultureInfo.InvariantCulture);

            var w = new EscPosWriter(printer.CharacterSet, width);
            // A missing merchant still prints an empty name line, which keeps the header layout
            // fixed.
            w.AlignTo(Align.Center).Bold(true).Size(2).Line(merchant?.Name ?? "");
            w.Size(1).Bold(false);
            if (merchant != null && !string.IsNullOrWhiteSpace(merchant.Address)) w.Wrapped(merchant.Address);
            if (merchant != null && !string.IsNullOrWhiteSpace(merchant.Phone))   w.Line($"{t.Phone}: {merchant.Phone}");
            if (!string.IsNullOrWhiteSpace(store.ReceiptHeader)) w.Wrapped(store.ReceiptHeader);
            w.AlignTo(Align.Left).Rule();

            w.Bold(true).AlignTo(Align.Center).Line(t.Receipt).AlignTo(Align.Left).Bold(false);
            w.Line(order.TableId == null ? t.Takeout : $"{t.Table}: {order.TableNumber}");
            w.Line($"{t.Order}: #{order.DisplayNumber}");
            // Shows the payment time when the order is paid, otherwise the creation time.
            w.Line((order.PaidAt ?? order.CreatedAt).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            if (!string.IsNullOrWhiteSpace(order.CreatedByName)) w.Line($"{t.Server}: {order.CreatedByName}");
            w.Rule();

            foreach (var it in order.Items.Where(i => !i.IsVoided))
            {
                w.Columns($"{it.Quantity} x {it.ItemName}", M(it.LineTotal));
                // A modifier's price is multiplied by the item quantity: an adjustment of 1.50 on
                // 3 items shows 4.50. A zero adjustment leaves the right column empty.
                foreach (var m in it.Modifiers)
                    w.Columns("    + " + m.Name, m.PriceAdjustment == 0 ? "" : M(m.PriceAdjustment * it.Quantity));
            }
            w.Rule();
            w.Columns(t.Subtotal, M(order.Subtotal));
            // The discount is printed only when it is positive, with a "-" placed before the
            // formatted amount.
            if (order.DiscountAmount > 0) w.Columns(t.Discount, "-" + M(order.DiscountAmount));

            var taxLines = order.TaxLines;
            // Itemized tax lines are printed only when the setting is on and lines exist.
            // Otherwise a single tax row with TaxAmount is printed, even when the tax is zero.
            if (store.ReceiptTaxDetails && taxLines.Count > 0)
            {
                foreach (var tl in taxLines)
                    w.Columns(tl.Rate.HasValue
                            ? $"{tl.Name} ({tl.Rate.Value.ToString("0.##", CultureInfo.InvariantCulture)}%)"
                            : tl.Name,
                        M(tl.Amount));
            }
            else
            {
                w.Columns(t.Tax, M(order.TaxAmount));
            }

            if (order.TipAmount > 0) w.Columns(t.Tip, M(order.TipAmount));
            w.Bold(true).Size(2).Columns(t.Total, M(order.TotalAmount), width / 2).Size(1).Bold(false);

            // The payment block appears only on paid orders that have payment records.
            if (order.Paid && order.Payments.Count > 0)
            {
                w.Line("");
                // A split order lists each participant by nickname, using the Guest label when
                // none is set, followed by the payment method.
                if (order.PaymentMethod == PaymentMethod.Split)
                {
                    w.AlignTo(Align.Center).Bold(true)
                     .Line($"{t.SplitBill} - {order.Payments.Count}")
                     .Bold(false).AlignTo(Align.Left);
                    foreach (var p in order.Payments)
                        w.Columns($"{p.ParticipantNickname ?? t.Guest} ({t.MethodName(p.PaymentMethod)})", M(p.Amount));
                }
                else
                {
                    foreach (var p in order.Payments)
                        w.Columns($"{t.PaidVia} {t.MethodName(p.PaymentMethod)}", M(p.Amount));
                }
                // Tendered amounts are shown only for cash-like payments that recorded one. A
                // converted payment shows its currency, foreign amount and rate, for example "EUR
                // 20.00 @ 1.1", next to the tendered amount.
                foreach (var p in order.Payments.Where(p =>
                             PaymentMethod.IsCashLike(p.PaymentMethod) && p.TenderedAmount.HasValue))
                {
                    // A converted cash sale never shows a number without a label.
                    if (p.ForeignAmount.HasValue && !string.IsNullOrEmpty(p.Currency))
                        w.Columns($"{p.Currency} {p.ForeignAmount.Value.ToString("N2", CultureInfo.InvariantCulture)} @ {p.ExchangeRate}",
                                  M(p.TenderedAmount.Value));
                    else
                        w.Columns(t.Tendered, M(p.TenderedAmount.Value));
                    // Change is printed only when it is positive, so a missing change amount and a
                    // zero change are both skipped.
                    if (p.ChangeAmount.GetValueOrDefault() > 0) w.Columns(t.Change, M(p.ChangeAmount.Value));
                }
            }

            w.Line("").AlignTo(Align.Center);
            if (!string.IsNullOrWhiteSpace(store.ReceiptFooter)) w.Wrapped(store.ReceiptFooter);
            // The drawer pulse is written before the cut and only when the caller asks for it.
            if (openDrawer) w.Drawer();
            w.Cut();
            return w.ToBytes();
        }

        /// <summary>
        /// Prints a fixed line of digits and upper-case letters and a line with lower-case letters
        /// and accented characters, so that the character table can be checked by eye.
        /// </summary>
        public static byte[] Test(Printer printer, TicketLabels t, int width)
        {
            var w = new EscPosWriter(printer.CharacterSet, width);
            w.AlignTo(Align.Center).Bold(true).Size(2).Line(t.TestPrint);
            w.Size(1).Bold(false).Line($"{t.Printer}: {printer.Name}");
            w.Line($"{printer.Location} / {printer.ConnectionType}");
            w.Line(Clock.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            w.AlignTo(Align.Left).Rule().Wrapped(t.TestOk).Rule();
            // בדיקת טבלת תווים: ספרות, אותיות לטיניות ותווים מיוחדים להשוואה.
            w.Line("0123456789 ABCDEFGHIJKLMNOPQRSTUVWXYZ");
            w.Line("abcdefghijklmnopqrstuvwxyz éèàüöß €");
            w.Cut();
            return w.ToBytes();
        }

        /// <summary>פתיחת מגירה ללא הדפסה.</summary>
        public static byte[] DrawerOnly(Printer printer)
        {
            // The width is a fixed 42 because nothing is printed and only the drawer command is
            // emitted.
            var w = new EscPosWriter(printer.CharacterSet, 42);
            w.Drawer();
            return w.ToBytes();
        }
    }
}
