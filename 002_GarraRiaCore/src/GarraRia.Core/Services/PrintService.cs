/*
 * Keeps printer records in the database and sends raw tickets to them: kitchen tickets per station
 * and submission round, customer receipts, test pages and cash-drawer kicks. The receipt printer
 * is chosen per host from the device settings, with fallbacks among the active printers. Kitchen
 * printing runs under one lock and reads and writes the printed-round marks held by OrderService,
 * both per printer and order-wide, so a repeated call prints only rounds a station has not had
 * yet. Print failures are caught and returned as PrintResult errors rather than thrown, while Save
 * and SendRaw throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using GarraRia.Core.Data;
using GarraRia.Core.Devices;
using GarraRia.Core.Models;
using GarraRia.Core.Printing;

namespace GarraRia.Core.Services
{
    /// <summary>The outcome of a print attempt. Callers decide whether to surface [Error].</summary>
    public class PrintResult
    {
        /// <summary>
        /// Starts true; the print methods turn it false through Fail or when they record an error.
        /// </summary>
        public bool Success { get; set; } = true;
        /// <summary>True when there was nothing to print, for example a kitchen ticket for a round
        /// that has already been printed. Not a failure.</summary>
        public bool NothingToPrint { get; set; }
        /// <summary>
        /// Filled only by PrintKitchen: the submission rounds that reached at least one station, in
        /// ascending order.
        /// </summary>
        public List<int> Rounds { get; set; } = new List<int>();
        public List<string> Errors { get; set; } = new List<string>();
        /// <summary>
        /// Empty when there are no errors; two failing stations give "A: offline; B: timeout".
        /// </summary>
        public string Error => string.Join("; ", Errors);
    }

    public class PrintService
    {
        private readonly Database _db;
        private readonly SettingsService _settings;
        private readonly OrderService _orders;
        /// <summary>
        /// Host-local settings; ReceiptPrinter reads Current.ReceiptPrinterId and Delete writes it
        /// back.
        /// </summary>
        private readonly DeviceSettingsStore _device;
        /// <summary>
        /// Passed to every Tickets builder this class calls.
        /// </summary>
        public TicketLabels Labels { get; set; } = new TicketLabels();

        /// <summary>Serialised so two kitchen print requests cannot interleave on the same printer.</summary>
        private readonly object _kitchenLock = new object();

        public PrintService(Database db, SettingsService settings, OrderService orders, DeviceSettingsStore device)
        {
            _db = db;
            _settings = settings;
            _orders = orders;
            _device = device;
        }

        /// <summary>The cash drawer, looked up on demand rather than fixed in the constructor.</summary>
        public Func<ICashDrawer> Drawer { get; set; }

        /// <summary>Sends raw bytes to the receipt printer.</summary>
        public void SendRaw(byte[] data) => RawPrinter.Send(ReceiptPrinter() ?? throw new InvalidOperationException("No receipt printer is set up"), data);

        /// <summary>
        /// Returns inactive printers too, so each caller filters in memory; the location-then-name
        /// order decides which printer FirstOrDefault picks in ReceiptPrinter.
        /// </summary>
        public List<Printer> Printers()
        {
            return _db.Run(cn => cn.Query<Printer>("SELECT * FROM printers ORDER BY location, name").AsList());
        }

        public Printer GetPrinter(string id) => _db.Run(cn => Crud.Get<Printer>(cn, id));

        /// <summary>
        /// Validates and normalises before writing: a network printer needs an address and a port
        /// that parses within 1..65535, so "9100" passes while "0" or "abc" is rejected. The field
        /// belonging to the other transport is cleared, leaving only one of IP address and USB name
        /// set.
        /// </summary>
        public void Save(Printer printer)
        {
            if (printer.Name.IsBlank()) throw new BusinessException("Error.NameRequired");
            printer.Name = printer.Name.Trim();
            if (printer.IsNetwork)
            {
                if (printer.IpAddress.IsBlank()) throw new BusinessException("Error.PrinterAddressRequired");
                printer.IpAddress = printer.IpAddress.Trim();
                if (!int.TryParse(printer.Port, out var port) || port < 1 || port > 65535)
                    throw new BusinessException("Error.PrinterPortInvalid");
                printer.UsbSystemName = null;
            }
            else
            {
                if (printer.UsbSystemName.IsBlank()) throw new BusinessException("Error.PrinterQueueRequired");
                printer.IpAddress = null;
            }
            // Throws when the merchant is not set up yet, so no printer is saved without an owner.
            printer.MerchantId = _settings.MerchantId ?? throw new BusinessException("Error.NotInitialized");
            printer.UpdatedAt = Clock.Now;
            _db.InTransaction((cn, tx) =>
            {
                // The existence check and the write share one transaction, making the call an
                // upsert keyed on Id.
                if (cn.ExecuteScalar<long>("SELECT COUNT(*) FROM printers WHERE id = @Id", new { printer.Id }, tx) > 0)
                    Crud.Update(cn, printer, tx);
                else
                    Crud.Insert(cn, printer, tx);
            });
        }

        public void Delete(string id)
        {
            _db.Run(cn => Crud.Delete<Printer>(cn, id));
            // An orphaned receipt selection would make ReceiptPrinter() silently fall through to the fallbacks.
            if (_device.Current.ReceiptPrinterId == id) { _device.Current.ReceiptPrinterId = null; _device.Save(); }
        }

        /// <summary>The printer a receipt should go to on this host.</summary>
        public Printer ReceiptPrinter()
        {
            // The host's chosen printer wins only while it is active; otherwise the first active
            // Front printer is used, then any active printer. Returns null when none is active.
            var active = Printers().Where(p => p.IsActive).ToList();
            return active.FirstOrDefault(p => p.Id == _device.Current.ReceiptPrinterId)
                ?? active.FirstOrDefault(p => p.Location == PrinterLocation.Front)
                ?? active.FirstOrDefault();
        }

        /// <summary>
        /// With auto set, only kitchen printers flagged for auto-print take part. A non-null
        /// forceRounds reprints exactly those rounds and leaves every printed mark untouched.
        /// </summary>
        public PrintResult PrintKitchen(string orderId, bool auto, IEnumerable<int> forceRounds = null)
        {
            lock (_kitchenLock)
            {
                var result = new PrintResult();
                var order = _orders.Get(orderId);
                if (order == null) return Fail(result, "Order not found");
                // Voided items are dropped before grouping, so a round whose items are all voided
                // is never printed.
                var rounds = order.Items.Where(i => !i.IsVoided).GroupBy(i => i.SubmissionRound).ToDictionary(g => g.Key, g => g.ToList());
                var printers = Printers().Where(p => p.IsActive && PrinterLocation.IsKitchen(p.Location) && (!auto || p.IsAutoPrint)).ToList();
                // Having no kitchen station or no live items is reported as NothingToPrint, and
                // Success stays true.
                if (printers.Count == 0 || rounds.Count == 0) { result.NothingToPrint = true; return result; }

                // Which station has already been given which rounds differs per station: the bar may lag
                // behind the kitchen.
                var lastRounds = forceRounds == null ? _orders.KitchenPrintedRounds(orderId) : new Dictionary<string, int>();
                var columns = _settings.Store.PaperChars;
                var printed = new SortedSet<int>();
                foreach (var printer in printers)
                {
                    List<int> owed;
                    if (forceRounds != null)
                    {
                        // Keeps only rounds the order has, deduplicated and sorted: [3,1,3,9]
                        // against rounds {1,2,3} yields [1,3].
                        owed = forceRounds.Where(rounds.ContainsKey).Distinct().OrderBy(r => r).ToList();
                    }
                    else
                    {
                        // A station resumes after the later of its own mark and the order-wide
                        // mark. With the order mark at 2, the station mark at 4 and rounds 1..5,
                        // only round 5 is owed; a station with no mark is owed 3, 4 and 5.
                        var last = lastRounds.TryGetValue(printer.Id, out var s) ? Math.Max(s, order.LastPrintedRound) : order.LastPrintedRound;
                        owed = rounds.Keys.Where(r => r > last).OrderBy(r => r).ToList();
                    }
                    if (owed.Count == 0) continue;
                    try
                    {
                        // One ticket per station carries all of its owed rounds.
                        RawPrinter.Send(printer, Tickets.Kitchen(order, owed, printer, Labels, columns));
                        foreach (var r in owed) printed.Add(r);
                        if (forceRounds == null)
                            _orders.MarkKitchenPrinted(orderId, printer.Id, owed.Max());
                    }
                    catch (Exception e) { result.Errors.Add(printer.Name + ": " + e.Message); }
                }
                // NothingToPrint applies only when every station was owed nothing and none failed.
                if (printed.Count == 0 && result.Errors.Count == 0) { result.NothingToPrint = true; return result; }
                // A single failed station makes the whole result unsuccessful, although Rounds
                // still lists what the other stations printed.
                result.Success = result.Errors.Count == 0;
                result.Rounds = printed.ToList();
                // The order-wide mark stands for every station, so a pass that left the manual-only ones out does not move it.
                if (result.Success && forceRounds == null && printed.Count > 0 && (!auto || Printers().All(p => !p.IsActive || !PrinterLocation.IsKitchen(p.Location) || p.IsAutoPrint))) _orders.MarkKitchenPrinted(orderId, printed.Max);
                return result;
            }
        }

        /// <summary>
        /// The drawer opens only when the caller asks for it, the store setting allows it and the
        /// order has a cash-like payment.
        /// </summary>
        public PrintResult PrintReceipt(string orderId, bool openDrawer = false)
        {
            var result = new PrintResult();
            var order = _orders.Get(orderId);
            if (order == null) return Fail(result, "Order not found");
            var store = _settings.Store;
            // Both the provider and what it returns may be null; either case falls back to a kick
            // sent inside the receipt.
            var drawer = Drawer?.Invoke();
            var open = openDrawer && store.OpenDrawerOnCash && order.Payments.Any(p => PaymentMethod.IsCashLike(p.PaymentMethod));
            if (open && drawer != null)
            {
                // A drawer that won't open must not stop the receipt coming out.
                try { drawer.Open(); }
                catch (Exception e) { result.Errors.Add(e.Message); result.Success = false; }
            }
            // Without a drawer device the kick rides with the receipt.
            var printer = ReceiptPrinter();
            // Returning here can follow a drawer that has already opened, and any drawer error
            // stays in the result.
            if (printer == null) return Fail(result, "NoPrinter");
            try
            {
                // The final argument adds the drawer kick to the receipt only when a kick is
                // wanted and no drawer device exists.
                RawPrinter.Send(printer, Tickets.Receipt(order, _settings.Merchant, store, _settings.CurrencySymbol, printer, Labels, store.PaperChars, open && drawer == null));
            }
            catch (Exception e) { result.Errors.Add(printer.Name + ": " + e.Message); result.Success = false; }
            return result;
        }

        /// <summary>
        /// Prints on the printer it is given, whether or not that printer is saved or active.
        /// </summary>
        public PrintResult PrintTest(Printer printer)
        {
            var result = new PrintResult();
            try { RawPrinter.Send(printer, Tickets.Test(printer, Labels, _settings.Store.PaperChars)); }
            catch (Exception e) { return Fail(result, e.Message); }
            return result;
        }

        /// <summary>
        /// Prefers the drawer device. When the device throws, the error is returned without trying
        /// the receipt printer; the printer kick is used only when no device exists.
        /// </summary>
        public PrintResult OpenDrawer()
        {
            var result = new PrintResult();
            var drawer = Drawer?.Invoke();
            if (drawer != null)
            {
                try { drawer.Open(); } catch (Exception e) { return Fail(result, e.Message); }
                return result;
            }
            var printer = ReceiptPrinter();
            if (printer == null) return Fail(result, "NoPrinter");
            try { RawPrinter.Send(printer, Tickets.DrawerOnly(printer)); } catch (Exception e) { return Fail(result, e.Message); }
            return result;
        }

        /// <summary>
        /// Marks the given result as failed and returns the same instance, so callers keep any
        /// errors it already holds.
        /// </summary>
        private static PrintResult Fail(PrintResult result, string error) { result.Success = false; result.Errors.Add(error); return result; }
    }
}
