/*
 * Wraps a SerialPort as an IDeviceLink. The constructor fixes the port settings and hooks
 * DataReceived, whose handler reads whatever bytes are waiting and passes them to Received on the
 * serial port's event thread. Open, Write and Close act on the same port, and Dispose unhooks the
 * handler before releasing it.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;

namespace GarraRia.Core.Devices
{
    /// <summary>
    /// The channel bytes travel over. Serial, TCP and a printer queue look the same to the brain
    /// once they are in here.
    /// </summary>
    public class SerialLink : IDeviceLink
    {
        private readonly SerialPort _port;

        public SerialLink(string portName, int baud, int dataBits, string parity, string stopBits)
        {
            if (string.IsNullOrWhiteSpace(portName)) throw new ArgumentException("No serial port selected");
            // Out-of-range input falls back to defaults: baud at or below zero becomes 9600, data
            // bits outside 5 to 8 become 8, and unrecognised parity or stop-bit text becomes None
            // and One.
            _port = new SerialPort(portName.Trim(), baud > 0 ? baud : 9600, ParseParity(parity),
                dataBits >= 5 && dataBits <= 8 ? dataBits : 8, ParseStopBits(stopBits))
            {
                Handshake = Handshake.None,
                ReadTimeout = 500,
                WriteTimeout = 2000,
                DtrEnable = true,
                RtsEnable = true,
            };
            _port.DataReceived += OnDataReceived;
        }

        public event Action<byte[]> Received;
        /// <summary>
        /// Also requires the port name to still be listed by the system, so a removed adapter
        /// reports closed even if the SerialPort object still says it is open.
        /// </summary>
        public bool IsOpen { get { return _port.IsOpen && Array.Exists(SerialPort.GetPortNames(), n => string.Equals(n, _port.PortName, StringComparison.OrdinalIgnoreCase)); } }
        /// <summary>
        /// Example: COM3 at 9600 baud, 8 data bits, no parity and one stop bit reads "COM3 9600
        /// 8N1", where the parity letter is the first letter of its enum name.
        /// </summary>
        public string Description { get { return string.Format("{0} {1} {2}{3}{4}", _port.PortName, _port.BaudRate, _port.DataBits, _port.Parity.ToString()[0], StopBitsText(_port.StopBits)); } }

        /// <summary>
        /// Any bytes left in the input buffer from before are dropped, so the first Received chunk
        /// holds only new data.
        /// </summary>
        public void Open() { if (!_port.IsOpen) _port.Open(); _port.DiscardInBuffer(); }
        public void Close() { try { if (_port.IsOpen) _port.Close(); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        public void Write(byte[] data) { if (data == null || data.Length == 0) return; _port.Write(data, 0, data.Length); }

        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                int n = _port.BytesToRead;
                if (n <= 0) return;
                var buf = new byte[n];
                int read = _port.Read(buf, 0, n);
                if (read <= 0) return;
                // Read may return fewer bytes than BytesToRead reported, so the array is trimmed
                // and handlers never see trailing zeros.
                if (read < n) Array.Resize(ref buf, read);
                var handler = Received;
                if (handler != null) handler(buf);
            }
            catch (Exception) { }
        }

        public static Parity ParseParity(string s)
        {
            var p = Parity.None;
            return Enum.TryParse(s ?? "", true, out p) ? p : Parity.None;
        }

        public static StopBits ParseStopBits(string s)
        {
            // Matching is exact after trimming, so "2" or "Two" gives Two but "two" falls through
            // to One.
            switch ((s ?? "").Trim())
            {
                case "2": case "Two": return StopBits.Two;
                case "1.5": case "OnePointFive": return StopBits.OnePointFive;
                default: return StopBits.One;
            }
        }

        private static string StopBitsText(StopBits s)
        {
            switch (s)
            {
                case StopBits.OnePointFive: return "1.5";
                case StopBits.Two: return "2";
                default: return "1";
            }
        }

        public void Dispose()
        {
            _port.DataReceived -= OnDataReceived;
            Close();
            _port.Dispose();
        }
    }
}
