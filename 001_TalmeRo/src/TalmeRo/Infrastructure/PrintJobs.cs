/*
 * Each public method wraps one printing-service call and hands it to Run. Run executes the call on
 * the thread pool, turns any exception into a failed PrintResult that carries the message, and
 * posts the outcome to the UI dispatcher for a toast. toastWhenDone silences only success and
 * nothing-to-print notices; failures are always logged and shown.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using GarraRia.Core.Models;
using GarraRia.Core.Services;

namespace GarraRia.Infrastructure
{
    /// <summary>Runs a print job on a background thread and reports the outcome in the operator's
    /// language. Printing must never block the screen or abort a sale: an empty paper roll or an
    /// unplugged printer is an operator problem, not a lost order.</summary>
    public static class PrintJobs
    {
        public static void Kitchen(string orderId, bool auto, bool toastWhenDone = false)
        {
            // Automatic prints follow the store switch. An explicit print always runs and always
            // reports success, since toastWhenDone || !auto is then true.
            if (auto && !AppHost.Store.AutoPrintKitchen)
            {
                return;
            }
            Run(() => AppHost.Services.Printing.PrintKitchen(orderId, auto, null), "Print.KitchenDone", toastWhenDone || !auto);
        }

        /// <summary>Sends specific cooking rounds again (after a failed print or on demand).</summary>
        public static void KitchenRounds(string orderId, List<int> rounds)
        {
            Run(() => AppHost.Services.Printing.PrintKitchen(orderId, false, rounds), "Print.KitchenDone", true);
        }

        public static void Receipt(string orderId, bool toastWhenDone = true, bool openDrawer = false)
        {
            Run(() => AppHost.Services.Printing.PrintReceipt(orderId, openDrawer), "Print.ReceiptDone", toastWhenDone);
        }

        public static void Test(Printer printer)
        {
            Run(() => AppHost.Services.Printing.PrintTest(printer), "Print.TestDone", true);
        }

        public static void Drawer()
        {
            // Opening the drawer gives no success toast, only an error toast when it fails.
            Run(() => AppHost.Services.Printing.OpenDrawer(), "Print.DrawerDone", false);
        }

        private static void Run(System.Func<PrintResult> work, string doneKey, bool toastWhenDone)
        {
            Task.Run(() =>
            {
                PrintResult result;
                try
                {
                    result = work();
                }
                catch (System.Exception ex)
                {
                    Log.Error("Print", ex);
                    // A thrown exception is logged here and then reported like any other failed
                    // result.
                    result = new PrintResult { Success = false };
                    result.Errors.Add(ex.Message);
                }

                // Toasts are raised on the UI thread through the dispatcher; with no running
                // application the outcome is dropped.
                Application.Current?.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    // Checked before plain success, so an empty job warns instead of claiming that
                    // it printed.
                    if (result.NothingToPrint && result.Success)
                    {
                        if (toastWhenDone)
                        {
                            Toast.Warning(Loc.T("Print.NothingToPrint"));
                        }
                        return;
                    }
                    if (result.Success)
                    {
                        if (toastWhenDone)
                        {
                            Toast.Success(Loc.T(doneKey));
                        }
                        return;
                    }
                    // NoPrinter gets its own sentence; any other error text is placed into the
                    // Print.Failed template.
                    var message = result.Error == "NoPrinter"
                        ? Loc.T("Print.NoPrinter")
                        : Loc.F("Print.Failed", result.Error);
                    Log.Error("Print failed: " + result.Error, null);
                    Toast.Error(message);
                }));
            });
        }
    }
}
