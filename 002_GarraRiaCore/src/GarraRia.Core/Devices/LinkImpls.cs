/*
 * Provides two IDeviceLink implementations. TcpLink connects to a host and port, pushes incoming
 * bytes to Received from its own background thread, and writes synchronously on the caller's
 * thread. PrinterLink only forwards outgoing bytes to a callback given at construction.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace GarraRia.Core.Devices
{
    /// <summary>
    /// The channel bytes travel over. Serial, TCP and a printer queue look the same to the brain
    /// once they are in here.
    /// </summary>
    public class TcpLink : IDeviceLink
    {
        private readonly string _host;
        private readonly int _port;
        private TcpClient _client;
        private NetworkStream _stream;
        private Thread _reader;

        public TcpLink(string host, int port)
        {
            if (string.IsNullOrWhiteSpace(host) || port <= 0) throw new ArgumentException("No host / port");
            _host = host.Trim(); _port = port;
        }

        public event Action<byte[]> Received;
        public bool IsOpen { get { return _client != null && _client.Connected; } }
        public string Description { get { return _host + ":" + _port; } }

        public void Open()
        {
            // Open can be called again to reconnect: any previous stream and client are closed
            // first, which makes the old reader thread's Read fail and end.
            Close();
            var client = new TcpClient();
            var attempt = client.BeginConnect(_host, _port, null, null);
            // BeginConnect plus a wait caps the connection attempt at three seconds. EndConnect
            // then rethrows any connect error, and the client is closed before that error escapes.
            if (!attempt.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(3)))
            {
                client.Close();
                throw new IOException(string.Format("{0}:{1} is not reachable.", _host, _port));
            }
            try { client.EndConnect(attempt); }
            catch (Exception) { client.Close(); throw; }
            client.SendTimeout = 3000;
            _client = client;
            _stream = client.GetStream();
            // The reader thread gets this client and stream as locals, not the fields, so a later
            // Open or Close that replaces the fields cannot point an old loop at a new connection.
            var stream = _stream;
            _reader = new Thread(() => ReadLoop(client, stream)) { IsBackground = true, Name = "TcpLink " + Description };
            _reader.Start();
        }

        private void ReadLoop(TcpClient client, NetworkStream stream)
        {
            var buf = new byte[1024];
            try
            {
                while (true)
                {
                    int n = stream.Read(buf, 0, buf.Length);
                    // Read returns 0 when the remote end closes the connection, which ends the
                    // loop.
                    if (n <= 0) break;
                    // The buffer is reused on the next Read, so each handler gets its own copy of
                    // exactly n bytes.
                    var chunk = new byte[n];
                    Array.Copy(buf, chunk, n);
                    var handler = Received;
                    if (handler != null) handler(chunk);
                }
            }
            catch (Exception) { }
            try { client.Close(); } catch (Exception) { }
        }

        public void Close()
        {
            try { if (_stream != null) _stream.Dispose(); } catch (Exception) { }
            try { if (_client != null) _client.Close(); } catch (Exception) { }
            _stream = null; _client = null;
        }

        public void Write(byte[] data)
        {
            if (data == null || data.Length == 0) return;
            var stream = _stream;
            if (stream == null) throw new IOException("Not connected");
            stream.Write(data, 0, data.Length);
        }

        public void Dispose() { Close(); }
    }

    /// <summary>Hands outgoing bytes to a send callback. Nothing is ever received.</summary>
    public class PrinterLink : IDeviceLink
    {
        private readonly Action<byte[]> _send;

        public PrinterLink(Action<byte[]> send, string description)
        {
            _send = send;
            Description = description;
        }

        /// <summary>
        /// Subscriptions are discarded, so handlers attached to a PrinterLink are never called.
        /// </summary>
        public event Action<byte[]> Received { add { } remove { } }
        public bool IsOpen { get { return true; } }
        public string Description { get; private set; }

        public void Open() { }
        public void Close() { }
        /// <summary>
        /// Every call is forwarded, including null or empty arrays that the other links ignore.
        /// </summary>
        public void Write(byte[] data) { _send(data); }
        public void Dispose() { }
    }
}
