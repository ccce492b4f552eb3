using System;
using System.Collections.Concurrent;
using System.IO;

namespace GarraRia.Core.Devices {
    /// <summary>
    /// One peripheral. Its own thread owns the link; the application talks to it by queuing work and by
    /// watching changes — it never blocks on, or deadlocks with, a device.
    /// </summary>
    public abstract class DeviceBase : IDevice, IDisposable {
        /// <summary>
        /// Pause between reconnect attempts. It waits on _stopped, so Dispose cuts the pause short.
        /// </summary>
        private const int RetryMs = 3000;

        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly System.Threading.ManualResetEventSlim _stopped = new System.Threading.ManualResetEventSlim(false);
        private System.Threading.Thread _thread;
        private volatile bool _stop;
        private bool _open;
        private string _lastLogged;

        protected DeviceBase(DeviceSetup setup, IDeviceLink link) {
            Setup = setup;
            Link = link;
            Name = setup.Name;
            // The link raises Received on its own thread. Posting moves the bytes to the device
            // thread, the only thread that runs OnBytes.
            if (Link != null) { Link.Received += data => Post(() => OnBytes(data)); }
        }

        public DeviceSetup Setup { get; }
        public string Name { get; }
        public DeviceStatus Status { get; private set; } = DeviceStatus.Connecting;
        public string StatusText { get; private set; }
        public event EventHandler StatusChanged;

        /// <summary>The link itself; null for a device that isn't wired to anything.</summary>
        protected IDeviceLink Link { get; }

        public void Start() {
            // Start only ever runs once; after Dispose the device cannot be started again.
            if (_thread != null) { return; }
            _thread = new System.Threading.Thread(Run) { IsBackground = true, Name = "Device " + Setup.Role };
            _thread.Start();
        }

        protected void Post(Action action) {
            // Work posted after stopping is dropped without error. An Add that races
            // CompleteAdding throws, and that is swallowed too.
            if (_stop) { return; }
            try { _queue.Add(action); } catch (InvalidOperationException) { /* stopping */ }
        }

        protected virtual void OnOpened() { }
        protected virtual void OnBytes(byte[] data) { }
        /// <summary>Called every <see cref="IdleIntervalMs"/> milliseconds while the link is open.</summary>
        protected virtual void OnIdle() { }
        protected virtual int IdleIntervalMs { get { return 1000; } }

        protected void Send(byte[] data) { if (data != null && data.Length > 0) { Link.Write(data); } }

        protected void SetStatus(DeviceStatus status, string text = null) {
            if (Status == status && StatusText == text) { return; }
            Status = status;
            StatusText = text;
            // Handlers run on the device thread, and their exceptions are logged rather than
            // allowed to end it.
            try { if (StatusChanged != null) { StatusChanged(this, EventArgs.Empty); } } catch (Exception ex) { DeviceLog.Error("Device status handler", ex); }
        }

        private void Run() {
            DateTime nextIdle = DateTime.UtcNow;
            while (!_stop) {
                if (!_open) {
                    try {
                        // With no Link the device goes online at once and never reconnects.
                        SetStatus(DeviceStatus.Connecting, Link?.Description);
                        Link?.Open();
                        _open = true;
                        SetStatus(DeviceStatus.Online, Link?.Description);
                        DeviceLog.Info("Device " + Setup.Role + " online: " + Name + " " + Link?.Description);
                        OnOpened();
                    } catch (Exception ex) { Fail(ex); continue; }
                }
                try {
                    // This waits until the next idle tick. When the tick is overdue the wait is 0,
                    // so queued work cannot hold off the idle check.
                    int wait = (int)Math.Max(0, (nextIdle - DateTime.UtcNow).TotalMilliseconds);
                    Action action;
                    if (_queue.TryTake(out action, wait)) { action(); }
                    if (DateTime.UtcNow >= nextIdle) {
                        nextIdle = DateTime.UtcNow.AddMilliseconds(IdleIntervalMs);
                        // A dropped port is not always noticed by the transport itself, so the link's
                        // IsOpen is checked here and the thread reconnects.
                        if (Link != null && !Link.IsOpen) { throw new IOException("Disconnected"); }
                        OnIdle();
                    }
                } catch (Exception ex) {
                    // Exceptions raised while stopping end the loop without logging or a retry.
                    if (_stop) { break; }
                    Fail(ex);
                }
            }
            try { Link.Close(); } catch (Exception) { }
            _stopped.Set();
        }

        private void Fail(Exception ex) {
            bool wasOpen = _open;
            _open = false;
            try { Link.Close(); } catch (Exception) { }
            // A connect failure that keeps repeating with the same message is logged once, not
            // every 3 seconds.
            if (wasOpen || _lastLogged != ex.Message) { DeviceLog.Error("Device " + Setup.Role + " (" + Name + ") failed", ex); }
            _lastLogged = ex.Message;
            SetStatus(DeviceStatus.Error, ex.Message);
            OnFailed();
            // Anything queued for the failed session is stale.
            Action ignored;
            // The queue is drained after OnFailed, so nothing stale runs on the next session.
            while (_queue.TryTake(out ignored)) { }
            _stopped.Wait(RetryMs);
        }

        /// <summary>The currently-open session is gone: forget anything device-side that depended on it.</summary>
        protected virtual void OnFailed() { }

        public virtual void Dispose() {
            // Work already asked for is allowed to finish: a drawer that was told to open must still open.
            if (_open) {
                // This waits at most 500 ms, and only while open. A closed link would never drain
                // the queue.
                System.Threading.SpinWait.SpinUntil(() => _queue.Count == 0, 500);
            }
            _stop = true;
            _queue.CompleteAdding();
            // Wakes a thread waiting out the retry pause in Fail.
            _stopped.Set();
            // A device that was never started has no thread to release the link, so it is disposed
            // here.
            if (_thread == null) {
                if (Link != null) { Link.Dispose(); }
                return;
            }
            // A thread that does not stop in time may be blocked in a read; the link is then released
            // on a pool thread instead of waiting here.
            if (_thread.Join(2000)) {
                try { if (Link != null) { Link.Dispose(); } } catch (Exception) { }
            } else {
                DeviceLog.Error("Device " + Setup.Role + " did not stop in time", null);
                System.Threading.ThreadPool.QueueUserWorkItem(_ => { try { if (Link != null) { Link.Dispose(); } } catch (Exception) { } });
            }
        }
    }
}
