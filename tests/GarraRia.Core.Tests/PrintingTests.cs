/*
 * Drives PrintService against fake network printers. Each Listener opens a TcpListener on a free
 * loopback port, a printer record points at that port, and Receive reads what the next connection
 * sent. A test calls the print method first and Receive afterwards; this works because the
 * connection waits in the listener's backlog until it is accepted. Kitchen tests follow which
 * submission rounds each station has printed. Receipt and test-print tests decode the bytes with
 * the printer's charset, and drawer tests build devices through ProfileCatalog and DeviceFactory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using GarraRia.Core.Devices;
using GarraRia.Core.Models;
using GarraRia.Core.Printing;
using GarraRia.Core.Services;
using Xunit;
using static GarraRia.Core.Tests.OrderTests;

namespace GarraRia.Core.Tests
{
    /// <summary>Printing through PrintService as PrintJobs calls it, with a TcpListener on 127.0.0.1 standing in for the printer or drawer.</summary>
    public class PrintingTests
    {
        /// <summary>A network printer or drawer at a free port of 127.0.0.1.</summary>
        private sealed class Listener : IDisposable
        {
            /// <summary>
            /// Port 0 lets the OS pick a free port; starting in the constructor fixes the port and
            /// lets connections queue before Receive is called.
            /// </summary>
            private readonly TcpListener _tcp = new TcpListener(IPAddress.Loopback, 0);
            public Listener() { _tcp.Start(); }
            /// <summary>
            /// Reads the port the OS assigned, as text because Printer.Port is a string.
            /// </summary>
            public string Port => ((IPEndPoint)_tcp.LocalEndpoint).Port.ToString(CultureInfo.InvariantCulture);

            /// <summary>What the next connection sends, to its end or the first <paramref name="count"/> bytes.</summary>
            public byte[] Receive(int count = int.MaxValue)
            {
                // Waits at most 10 seconds for a connection and then fails the test, rather than
                // hanging.
                var accept = _tcp.AcceptTcpClientAsync();
                Assert.True(accept.Wait(TimeSpan.FromSeconds(10)), "Nothing connected");
                using var client = accept.Result;
                // With a 10 second read timeout, a sender that never sends or closes makes Read
                // throw instead of blocking forever.
                client.ReceiveTimeout = 10000;
                var data = new MemoryStream();
                var buffer = new byte[4096];
                int n;
                while (data.Length < count && (n = client.GetStream().Read(buffer, 0, buffer.Length)) > 0) data.Write(buffer, 0, n);
                return data.ToArray();
            }

            /// <summary>
            /// Stopping releases the port, which ClosedPort depends on.
            /// </summary>
            public void Dispose() => _tcp.Stop();
        }

        /// <summary>
        /// The exact bytes the drawer and receipt tests expect to reach the wire.
        /// </summary>
        private static readonly byte[] Kick = { 0x1B, 0x70, 0x00, 0x19, 0xFA };

        /// <summary>As PrinterDialog fills a network printer in and saves it.</summary>
        private static Printer SavePrinter(TestStore s, string location, string port, bool auto = false)
        {
            // Points the printer at loopback and the listener's port; auto sets the printer as an
            // automatic kitchen printer.
            var p = new Printer { Name = location, Location = location, ConnectionType = "NETWORK", IpAddress = "127.0.0.1", Port = port, IsAutoPrint = auto };
            s.Services.Printing.Save(p);
            return p;
        }

        /// <summary>
        /// Decodes with the encoding PrinterCharsets gives for the printer's CharacterSet, so
        /// accented text compares as the printer would get it.
        /// </summary>
        private static string Text(byte[] data, Printer p) => PrinterCharsets.EncodingOf(PrinterCharsets.Find(p.CharacterSet)).GetString(data);

        /// <summary>
        /// Opens a listener only to learn a free port, then stops it, so the port is closed when a
        /// test connects to it.
        /// </summary>
        private static string ClosedPort() { using var l = new Listener(); return l.Port; }

        [Fact]
        public void Kitchen_TicketOfASubmittedOrderReachesTheKitchenPrinter_ALaterRoundOnlyItsNewItems()
        {
            using var s = new TestStore();
            using var kitchen = new Listener();
            var printer = SavePrinter(s, PrinterLocation.Kitchen, kitchen.Port, auto: true);
            var order = Send(s, Table(s, "3").Id, ("101", 2), ("201", 1));

            // The second argument is true for an automatic print and false for a manual one, as
            // the next test shows.
            var first = s.Services.Printing.PrintKitchen(order.Id, true);
            string ticket = Text(kitchen.Receive(), printer);
            // With no new round there is nothing to send, so no connection is made and the next
            // Receive gets the round 2 ticket.
            var nothingNew = s.Services.Printing.PrintKitchen(order.Id, true);
            // A second submit to table 3 appends round 2 to the same order.
            Send(s, Table(s, "3").Id, ("201", 1));
            var second = s.Services.Printing.PrintKitchen(order.Id, true);
            string next = Text(kitchen.Receive(), printer);

            Assert.True(first.Success, first.Error);
            Assert.Equal(new[] { 1 }, first.Rounds);
            foreach (var part in new[] { "TABLE 3", "[ ROUND 1 ]", "2 x [101] Garlic Bread", "1 x [201] Spaghetti" }) Assert.Contains(part, ticket);
            Assert.True(nothingNew.NothingToPrint);
            Assert.Equal(new[] { 2 }, second.Rounds);
            Assert.Contains("[ ROUND 2 ]", next);
            Assert.DoesNotContain("Garlic Bread", next);
            // LastPrintedRound records the highest round sent, so round 1 is not sent again.
            Assert.Equal(2, s.Services.Orders.Get(order.Id).LastPrintedRound);
        }

        [Fact]
        public void Kitchen_AManualPrintGivesAManualOnlyStationTheRoundsPrintedAutomaticallyElsewhere()
        {
            using var s = new TestStore();
            using var kitchen = new Listener();
            using var bar = new Listener();
            SavePrinter(s, PrinterLocation.Kitchen, kitchen.Port, auto: true);
            // The bar printer is not automatic, so the automatic print goes only to the kitchen.
            var barPrinter = SavePrinter(s, PrinterLocation.Bar, bar.Port);
            var order = Send(s, Table(s, "3").Id, ("201", 1));

            var auto = s.Services.Printing.PrintKitchen(order.Id, true);
            // Takes the kitchen ticket so its connection is accepted and drained.
            kitchen.Receive();
            // A manual print still sends round 1 to the bar, even though the automatic print
            // already covered that round in the kitchen.
            var manual = s.Services.Printing.PrintKitchen(order.Id, false);
            string ticket = Text(bar.Receive(), barPrinter);

            Assert.True(auto.Success && manual.Success, auto.Error + manual.Error);
            Assert.Equal(new[] { 1 }, manual.Rounds);
            Assert.Contains("1 x [201] Spaghetti", ticket);
        }

        [Fact]
        public void Receipt_OfAPaidCashOrderCarriesItsLinesPaymentAndTheDrawerKick()
        {
            using var s = new TestStore();
            using var front = new Listener();
            var printer = SavePrinter(s, PrinterLocation.Front, front.Port);
            var store = s.Services.Settings.Store;
            // OpenDrawerOnCash makes a cash receipt carry the drawer bytes.
            store.OpenDrawerOnCash = true;
            s.Services.Settings.SaveStore(store);
            var order = Send(s, null, ("101", 2));
            // 11.00 paid from 20.00 tendered gives the 9.00 change printed on the receipt.
            var pay = new PayRequest { Lines = { new PaymentLine { Method = "CASH", Amount = 11m, Tendered = 20m } } };
            s.Services.Orders.ValidatePay(order.Id, pay, s.Owner);
            var paid = s.Services.Orders.Pay(order.Id, pay, s.Owner);

            var result = s.Services.Printing.PrintReceipt(paid.Id, true);
            byte[] data = front.Receive();
            string receipt = Text(data, printer);

            Assert.True(result.Success, result.Error);
            foreach (var part in new[] { "Test Bistro", "RECEIPT", "TAKEOUT", "2 x Garlic Bread", "Paid via Cash", "11.00", "Change", "9.00" }) Assert.Contains(part, receipt);
            // Compares as hex strings so the byte run can be found anywhere in the data with
            // Contains.
            Assert.Contains(Convert.ToHexString(Kick), Convert.ToHexString(data));
        }

        [Fact]
        public void TestPrint_ReachesAPrinterNotYetSaved_AnUnreachableOneFailsWithItsAddress()
        {
            using var s = new TestStore();
            using var bar = new Listener();
            // The printer is never saved, because PrintTest takes the object itself; cp858 must
            // carry the accented letters and the euro sign checked below.
            var printer = new Printer { Name = "Bar", Location = PrinterLocation.Bar, IpAddress = "127.0.0.1", Port = bar.Port, CharacterSet = "cp858" };

            var ok = s.Services.Printing.PrintTest(printer);
            string page = Text(bar.Receive(), printer);
            // Moving to a closed port makes the same printer fail, with its host and port leading
            // the error.
            printer.Port = ClosedPort();
            var failed = s.Services.Printing.PrintTest(printer);

            Assert.True(ok.Success, ok.Error);
            foreach (var part in new[] { "TEST PRINT", "Printer: Bar", "BAR / NETWORK", "éèàüöß €" }) Assert.Contains(part, page);
            Assert.False(failed.Success);
            Assert.StartsWith("127.0.0.1:" + printer.Port + " is not reachable", failed.Error);
        }

        [Fact]
        public void Kitchen_AnUnreachablePrinterFailsWithItsNameAndTheRoundStaysOwed()
        {
            using var s = new TestStore();
            // The kitchen printer points at a closed port.
            SavePrinter(s, PrinterLocation.Kitchen, ClosedPort(), auto: true);
            var order = Send(s, null, ("201", 1));

            var result = s.Services.Printing.PrintKitchen(order.Id, true);

            Assert.False(result.Success);
            Assert.StartsWith("KITCHEN: 127.0.0.1:", result.Error);
            // The failed print reports no rounds and leaves LastPrintedRound at 0, so the round is
            // still owed to the next print.
            Assert.Empty(result.Rounds);
            Assert.Equal(0, s.Services.Orders.Get(order.Id).LastPrintedRound);
        }

        [Fact]
        public void Drawer_GenericDrawerKicksOnItsOwnTcpLink_OnThePrinterLinkThroughTheReceiptPrinter()
        {
            using var s = new TestStore();
            using var drawerPort = new Listener();
            using var front = new Listener();
            SavePrinter(s, PrinterLocation.Front, front.Port);
            // As DeviceManager builds the drawer from peripherals.json and the device profiles.
            var catalog = new ProfileCatalog(Path.Combine(s.Folder, "devices"));
            // The delegate is how a drawer without its own link sends its bytes: through
            // PrintService.SendRaw, which here reaches the front printer.
            var factory = new DeviceFactory(catalog, data => s.Services.Printing.SendRaw(data));
            var peripherals = new PeripheralStore(Path.Combine(s.Folder, PeripheralStore.FileName));
            var config = new PeripheralConfig();
            var role = config.Role(DeviceRoles.CashDrawer);
            role.Profile = DeviceFactory.GenericDrawerId;
            // Sets the drawer role to the generic drawer on a TCP link to the drawer listener.
            role.Settings[role.Profile] = new Dictionary<string, string> { { DeviceFields.Link, LinkKinds.Tcp }, { DeviceFields.Host, "127.0.0.1" }, { DeviceFields.TcpPort, drawerPort.Port } };
            peripherals.Save(config);
            // Builds a device from the generic drawer profile and a set of field values through
            // DeviceFields.Setup.
            IDevice Create(Dictionary<string, string> values) => factory.Create(DeviceFields.Setup(DeviceRoles.CashDrawer, catalog.Get(DeviceFactory.GenericDrawerId), values));

            // A fresh PeripheralStore reads the saved file back, so the values come from disk
            // rather than from the config in memory.
            using var tcpDrawer = Create(new PeripheralStore(peripherals.Path).Current.Role(DeviceRoles.CashDrawer).ValuesOf(DeviceFactory.GenericDrawerId));
            tcpDrawer.Start();
            // OpenDrawer uses whatever drawer this function returns.
            s.Services.Printing.Drawer = () => (ICashDrawer)tcpDrawer;
            var viaTcp = s.Services.Printing.OpenDrawer();
            // Reads only the kick's length, because the drawer's link may stay open.
            byte[] kicked = drawerPort.Receive(Kick.Length);

            // With no field values the drawer has no link of its own, so it kicks through the
            // receipt printer.
            using var printerDrawer = Create(new Dictionary<string, string>());
            printerDrawer.Start();
            s.Services.Printing.Drawer = () => (ICashDrawer)printerDrawer;
            var viaPrinter = s.Services.Printing.OpenDrawer();
            byte[] viaFront = front.Receive();

            Assert.IsType<GenericDrawer>(tcpDrawer);
            Assert.True(viaTcp.Success && viaPrinter.Success);
            Assert.Equal(Kick, kicked);
            Assert.Equal(Kick, viaFront);
        }

        [Fact]
        public void Drawer_ADrawerWiredToNothingComesOnline()
        {
            // With a null folder only the built-in profiles load.
            var catalog = new ProfileCatalog(null);
            // Null field values and a null sender give a drawer wired to nothing.
            using var drawer = new GenericDrawer(DeviceFields.Setup(DeviceRoles.CashDrawer, catalog.Get(DeviceFactory.GenericDrawerId), null), null);

            drawer.Start();

            // The status is polled for up to 5 seconds after Start, and the failure message shows
            // the status reached.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => drawer.Status == DeviceStatus.Online, 5000), drawer.Status + " " + drawer.StatusText);
        }

        [Fact]
        public void BuiltInProfiles_LoadWithoutErrorsAndEachHasItsDriver()
        {
            var catalog = new ProfileCatalog(null);
            var factory = new DeviceFactory(catalog);

            Assert.Empty(catalog.Errors);
            Assert.Equal(new[] { ("card.square", DeviceRoles.CardTerminal), ("drawer.generic", DeviceRoles.CashDrawer), ("screen.wpf", DeviceRoles.Screen) },
                catalog.All.Select(p => (p.Id, p.Role)).OrderBy(p => p.Id));
            Assert.True(factory.Supports(catalog.Get("drawer.generic")) && factory.Supports(catalog.Get("card.square")));
        }
    }
}
