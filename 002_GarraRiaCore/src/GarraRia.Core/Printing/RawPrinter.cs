/*
 * Sends raw print data and lists the computer's print queues. Send picks the route from the
 * printer record: a network printer goes through a short-lived TcpLink, anything else through the
 * Win32 spooler calls declared below. Spooler failures surface as IOException carrying the queue
 * name, the failed step and the system error text. InstalledPrinters is independent of sending and
 * only reads the queue names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using GarraRia.Core.Devices;
using GarraRia.Core.Models;

namespace GarraRia.Core.Printing
{
    /// <summary>
    /// Sends ready-made ESC/POS bytes to a printer as they are: over TCP to a network printer
    /// (port 9100 unless set), or as a RAW job through the Windows spooler to a USB printer's queue.
    /// </summary>
    public static class RawPrinter
    {
        private const int DefaultPort = 9100;

        public static void Send(Printer printer, byte[] data)
        {
            if (printer.IsNetwork)
            {
                int port;
                // A Port that fails to parse, such as null, "" or "abc", falls back to 9100;
                // NumberStyles.Integer still accepts surrounding spaces and a sign, so " 9101 "
                // gives 9101.
                if (!int.TryParse(printer.Port, NumberStyles.Integer, CultureInfo.InvariantCulture, out port)) port = DefaultPort;
                // A null address becomes "" rather than null, so the link is built with a string
                // either way.
                SendTcp((printer.IpAddress ?? "").Trim(), port, data);
            }
            else
                SendSpooler(printer.UsbSystemName, data);
        }

        // The same connection as a device's TCP link (3 s to connect), written once and closed.
        private static void SendTcp(string host, int port, byte[] data)
        {
            using (var link = new TcpLink(host, port))
            {
                // Only the connect failure is rewrapped, so the message names host and port; a
                // failure inside Write propagates as thrown, and the using block still disposes
                // the link.
                try { link.Open(); }
                catch (SocketException e)
                {
                    throw new IOException(string.Format("{0}:{1} is not reachable: {2}", host, port, e.Message), e);
                }
                link.Write(data);
            }
        }

        // -------- Windows spooler (winspool.drv) --------

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DocInfo1
        {
            public string DocName;
            public string OutputFile;
            public string Datatype;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PrinterInfo4
        {
            public IntPtr PrinterName;
            public IntPtr ServerName;
            public int Attributes;
        }

        private const int PrinterEnumLocal = 2, PrinterEnumConnections = 4;

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr printer);
        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo1 docInfo);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr printer);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr printer);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr printer);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr printer, byte[] data, int count, out int written);
        [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool EnumPrinters(int flags, string name, int level, IntPtr buffer, int size, out int needed, out int returned);

        private static Exception SpoolerError(string queue, string step)
        {
            // GetLastWin32Error reads the error left by the last SetLastError call, so this must
            // be built right after the failing spooler call and before any other such call.
            return new IOException(string.Format("Printer queue '{0}': {1} failed ({2}).",
                queue, step, new Win32Exception(Marshal.GetLastWin32Error()).Message));
        }

        private static void SendSpooler(string queue, byte[] data)
        {
            IntPtr printer;
            // The calls are nested so that each step that succeeded is undone in reverse order
            // (page, document, printer) even when a later step throws.
            if (!OpenPrinter(queue, out printer, IntPtr.Zero)) throw SpoolerError(queue, "OpenPrinter");
            try
            {
                // StartDocPrinter returns the job id, and 0 means failure; the RAW datatype makes
                // the spooler pass the bytes through untranslated.
                if (StartDocPrinter(printer, 1, new DocInfo1 { DocName = "TalmeRo", Datatype = "RAW" }) == 0)
                    throw SpoolerError(queue, "StartDocPrinter");
                try
                {
                    if (!StartPagePrinter(printer)) throw SpoolerError(queue, "StartPagePrinter");
                    try
                    {
                        int written;
                        if (!WritePrinter(printer, data, data.Length, out written)) throw SpoolerError(queue, "WritePrinter");
                        // A partial write is reported too: for example 500 of 1200 bytes written
                        // throws rather than leaving a silently cut receipt.
                        if (written != data.Length)
                            throw new IOException(string.Format("Printer queue '{0}': only {1} of {2} bytes were sent.", queue, written, data.Length));
                    }
                    finally { EndPagePrinter(printer); }
                }
                finally { EndDocPrinter(printer); }
            }
            finally { ClosePrinter(printer); }
        }

        /// <summary>The names of this computer's print queues, local and connected.</summary>
        public static IEnumerable<string> InstalledPrinters()
        {
            const int flags = PrinterEnumLocal | PrinterEnumConnections;
            int needed, returned;
            var names = new List<string>();
            // The first call passes no buffer only to learn the needed size; when that size is 0
            // there are no queues to list and the empty list is returned.
            EnumPrinters(flags, null, 4, IntPtr.Zero, 0, out needed, out returned);
            if (needed <= 0) return names;
            IntPtr buffer = Marshal.AllocHGlobal(needed);
            try
            {
                // The buffer holds the PrinterInfo4 records followed by the strings they point
                // into, so the names are copied out before the buffer is freed.
                if (!EnumPrinters(flags, null, 4, buffer, needed, out needed, out returned))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                int size = Marshal.SizeOf<PrinterInfo4>();
                for (int i = 0; i < returned; i++)
                {
                    var info = Marshal.PtrToStructure<PrinterInfo4>(buffer + i * size);
                    names.Add(Marshal.PtrToStringUni(info.PrinterName));
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
            return names;
        }
    }
}
