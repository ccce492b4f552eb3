using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using GarraRia.Core.Devices;
using GarraRia.Core.Models;
using GarraRia.Core.Pricing;
using GarraRia.Infrastructure;
using GarraRia.ViewModels;

namespace GarraRia.Devices;

/// <summary>
/// The customer screen: a full-screen window on the configured monitor, or on the first
/// monitor that is not the primary one. It is placed again whenever the display settings
/// change, and a POS window dragged onto it is moved back to the primary screen (KeepClear).
/// </summary>
public static class CustomerDisplay
{
    private static CustomerScreenWindow? _window;
    private static Int32Rect? _placedOn;
    private static CustomerDisplayState _current = CustomerDisplayState.Idle();
    private static CustomerDisplayState? _beforeClosed;
    private static bool _started;
    private static DeviceSetup? _setup;

    public static DisplayStatus Status { get; private set; } = DisplayStatus.Off;
    public static string? StatusText { get; private set; }
    public static event EventHandler? StatusChanged;

    /// <summary>What is on the customer screen now.</summary>
    public static CustomerDisplayState Current => _current;

    /// <summary>Start showing the customer screen with this setup.</summary>
    public static void Start(DeviceSetup setup) { _setup = setup; Start(); }

    /// <summary>Stop, but only if this setup is the one that started it.</summary>
    public static void Stop(DeviceSetup setup)
    {
        // A setup that did not start the screen, or is no longer current, must not stop the screen
        // another setup is running.
        if (!ReferenceEquals(_setup, setup)) return;
        _setup = null;
        Stop();
    }

    private static void Start()
    {
        Safe(() =>
        {
            // Subscribe once only, so a repeated Start just places the window again and no handler
            // is added twice.
            if (!_started)
            {
                SystemEvents.DisplaySettingsChanged += OnDisplaysChanged;
                _started = true;
            }
            Place();
        });
    }

    private static void Stop()
    {
        Safe(() =>
        {
            // Unsubscribe only when subscribed, so the subscription stays balanced with Start.
            if (_started) SystemEvents.DisplaySettingsChanged -= OnDisplaysChanged;
            _started = false;
            CloseWindow();
            SetStatus(DisplayStatus.Off);
        });
    }

    private static void OnDisplaysChanged(object? sender, EventArgs e)
    {
        // This fires on an operating-system thread.
        Application.Current?.Dispatcher.BeginInvoke(new Action(() => Safe(Place)));
    }

    // ---- What the terminal is broadcasting --------------------------------------------

    public static void ShowOrder(string? title, IEnumerable<CartLine> lines, OrderAmounts amounts) =>
        Safe(() =>
        {
            var items = lines.ToList();
            // An empty cart shows the idle slideshow rather than an empty sale panel.
            if (items.Count == 0) { Publish(CustomerDisplayState.Idle()); return; }

            Publish(new CustomerDisplayState
            {
                Mode = DisplayMode.Order,
                Title = title,
                Lines = items.Select(l => new DisplayLine
                {
                    Name = l.Name,
                    Quantity = l.Quantity,
                    UnitPrice = l.UnitPrice,
                    Amount = l.LineTotal,
                    Detail = string.Join("  ·  ", new[] { l.ModifierText, l.Note }.Where(t => !string.IsNullOrWhiteSpace(t)))
                }).ToList(),
                ItemCount = items.Sum(l => l.Quantity),
                Subtotal = amounts.Subtotal,
                Discount = amounts.Discount,
                Taxes = Taxes(amounts),
                Tip = amounts.Tip,
                Total = amounts.Total,
            });
        });

    public static void ShowBill(string? title, Order order, OrderAmounts amounts) =>
        Safe(() =>
        {
            // Voided items stay on the order but are left off the bill. Unlike ShowOrder, a bill
            // with no lines still shows in Bill mode.
            var items = order.Items.Where(i => !i.IsVoided).ToList();
            Publish(new CustomerDisplayState
            {
                Mode = DisplayMode.Bill,
                Title = title,
                Lines = items.Select(i => new DisplayLine
                {
                    Name = i.ItemName,
                    Quantity = i.Quantity,
                    UnitPrice = i.UnitPrice,
                    Amount = i.LineTotal,
                    Detail = string.Join("  ·  ", new[] { i.ModifierText, i.SpecialInstructions }.Where(t => !string.IsNullOrWhiteSpace(t)))
                }).ToList(),
                ItemCount = items.Sum(i => i.Quantity),
                Subtotal = amounts.Subtotal,
                Discount = amounts.Discount,
                Taxes = Taxes(amounts),
                Tip = amounts.Tip,
                Total = amounts.Total,
            });
        });

    public static void ShowPaid(decimal total, decimal paid, decimal change) =>
        Safe(() =>
        {
            // Keeps the lines and amounts of the order or bill on screen, so that only the mode
            // and the payment figures change.
            var state = Copy(_current);
            state.Mode = DisplayMode.Paid;
            state.Total = total;
            state.Paid = paid;
            state.Change = change;
            Publish(state);
        });

    /// <summary>A ready-made state, used by Setup to demonstrate the display without an order.</summary>
    public static void ShowSample(CustomerDisplayState state) => Safe(() => Publish(state));

    public static void ShowIdle() => Safe(() => Publish(CustomerDisplayState.Idle()));

    public static void ShowClosed() =>
        Safe(() =>
        {
            // A second close in a row keeps the state from before the first close, so Resume never
            // brings back the closed screen itself.
            if (_current.Mode != DisplayMode.Closed) _beforeClosed = _current;
            Publish(new CustomerDisplayState { Mode = DisplayMode.Closed });
        });

    public static void Resume() =>
        Safe(() =>
        {
            // Resume only undoes a close. In any other mode the current state is left as it is.
            if (_current.Mode != DisplayMode.Closed) return;
            Publish(_beforeClosed ?? CustomerDisplayState.Idle());
            _beforeClosed = null;
        });

    public static void Refresh() => Safe(() => _window?.Render(_current));

    /// <summary>The name and rate of a tax, as the customer screen shows it.</summary>
    public static string TaxLabel(TaxLine t) =>
        t.Rate is { } r ? $"{t.Name} ({r.ToString("0.##", Loc.Culture)}%)" : t.Name;

    private static List<DisplayTax> Taxes(OrderAmounts a) =>
        a.TaxLines.Select(t => new DisplayTax { Name = TaxLabel(t), Amount = t.Amount }).ToList();

    /// <summary>Remember the state and show it on the customer screen, if it is open.</summary>
    private static void Publish(CustomerDisplayState state)
    {
        // A null state falls back to idle, so Render and Copy never get null.
        _current = state ?? CustomerDisplayState.Idle();
        _window?.Render(_current);
    }

    /// <summary>
    /// Every entry point is called from somewhere – the POS after printing a receipt, a payment,
    /// an operating-system thread. Wrong wiring or no second monitor must never become an
    /// exception in the terminal; it is logged instead.
    /// </summary>
    private static void Safe(Action action)
    {
        try { action(); }
        catch (Exception ex) { Log.Error("Customer display", ex); }
    }

    /// <summary>
    /// A shallow copy: Lines and Taxes are the same list objects as in s.
    /// </summary>
    private static CustomerDisplayState Copy(CustomerDisplayState s) => new()
    {
        Mode = s.Mode, Title = s.Title, Lines = s.Lines, ItemCount = s.ItemCount,
        Subtotal = s.Subtotal, Discount = s.Discount, Taxes = s.Taxes, Tip = s.Tip,
        Total = s.Total, Paid = s.Paid, Change = s.Change
    };

    // ---- Finding the monitor and keeping the POS window off it ---------------

    private static void Place()
    {
        var setup = _setup;
        if (setup is null) { CloseWindow(); SetStatus(DisplayStatus.Off); return; }

        // A missing monitor is an error state, not a stop: this runs again whenever the
        // display settings change, so the window comes back once the monitor is there.
        var target = FindTarget(setup.Int("monitor", 0), out var reason);
        if (target is null) { CloseWindow(); SetStatus(DisplayStatus.Error, reason); return; }

        // A blank imageFolder means the screen's own folder under the data directory.
        var folder = string.IsNullOrWhiteSpace(setup.Get("imageFolder")) ? DefaultFolder : setup.Get("imageFolder")!;
        // Slides change at most once every 3 seconds. For example, a setting of 1 gives 3, and no
        // setting gives 8.
        var slide = Math.Max(3, setup.Int("slideSeconds", 8));

        // The window reads its folder and interval only when it is built, so a change to either
        // needs a new window. The folder is compared ignoring case.
        if (_window is not null && (!string.Equals(_window.ImageFolder, folder, StringComparison.OrdinalIgnoreCase)
                                    || _window.SlideSeconds != slide))
        {
            CloseWindow();
        }

        if (_window is null)
        {
            // Given its state and position before it is shown.
            _window = new CustomerScreenWindow(folder, slide) { ImageFolder = folder, SlideSeconds = slide };
            _window.Render(_current);
            _window.PlaceOn(target.Value.Bounds);
            _window.Show();
        }
        // KeepClear guards this rectangle. It is set on every placement, including when the window
        // already existed.
        _placedOn = target.Value.Bounds;
        // Placed again each time, since the monitor layout may have changed since the last call.
        _window.PlaceOn(target.Value.Bounds);
        SetStatus(DisplayStatus.Online, target.Value.Description);
    }

    /// <summary>Where the customer screen's own folder is kept.</summary>
    public static string DefaultFolder => Path.Combine(AppHost.DataDirectory, "screen");

    /// <summary>
    /// The configured monitor (1-based), or else the first one that is not the primary screen.
    /// </summary>
    private static MonitorInfo? FindTarget(int configured, out string? reason)
    {
        reason = null;
        var all = Monitors.All();

        // 0 or below means automatic: the first monitor that is not the primary one.
        if (configured > 0)
        {
            // For example, monitor 3 configured with two monitors attached is an error, not a
            // fallback to another monitor.
            if (configured > all.Count) { reason = Loc.F("Display.MonitorMissing", configured); return null; }
            var picked = all[configured - 1];
            // Choosing the primary monitor is refused, because the primary monitor keeps the POS
            // window.
            if (picked.IsPrimary) { reason = Loc.T("Display.IsPrimary"); return null; }
            return picked;
        }

        var second = all.FirstOrDefault(m => !m.IsPrimary);
        // MonitorInfo is a struct, so FirstOrDefault gives an all-zero value when no monitor
        // matches. A width of zero marks that case.
        if (second.Bounds.Width == 0) { reason = Loc.T("Display.NoSecond"); return null; }
        return second;
    }

    /// <summary>
    /// Called whenever the POS window moves. If it has been dragged onto the customer
    /// screen, it is put back – centred on the primary screen, so it is not simply lost.
    /// </summary>
    public static void KeepClear(Window window)
    {
        // There is nothing to keep clear while no customer window is placed.
        if (_placedOn is not { } taken) return;

        var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        // No handle means the window has not been created yet.
        if (handle == IntPtr.Zero || !Monitors.TryGetRect(handle, out var area)) return;

        // The window's centre decides whether it is on the customer screen, so a window that only
        // overlaps the edge stays put. For example, with the window spanning 1800 to 2600, centreX
        // is 2200. If the customer screen starts at X 1920 and is 1920 wide, the window is moved.
        // The right and bottom edges are exclusive.
        var centreX = (area.X + area.Right) / 2;
        var centreY = (area.Y + area.Bottom) / 2;
        if (centreX < taken.X || centreX >= taken.X + taken.Width
            || centreY < taken.Y || centreY >= taken.Y + taken.Height) return;

        var primary = Monitors.All().FirstOrDefault(m => m.IsPrimary);
        // With no primary monitor found, the window is left where it is.
        if (primary.Bounds.Width == 0) return;

        var wasMaximised = window.WindowState == WindowState.Maximized;
        // A maximised window is restored before it is moved. Its rectangle is then read again,
        // because restoring changes its size.
        if (wasMaximised) window.WindowState = WindowState.Normal;
        Monitors.TryGetRect(handle, out area);

        // Clamped so the window fits the primary screen. For example, a width of 2400 on a
        // 1920-wide primary becomes 1920 at an offset of 0.
        var width = Math.Min(area.Width, primary.Bounds.Width);
        var height = Math.Min(area.Height, primary.Bounds.Height);
        // Centred on the primary screen. For example, a 1200×800 window on a 1920×1080 primary at
        // 0,0 goes to 360,140.
        Monitors.Move(handle, primary.Bounds.X + (primary.Bounds.Width - width) / 2,
                             primary.Bounds.Y + (primary.Bounds.Height - height) / 2, width, height);

        // Maximising again after the move maximises the window on the primary screen.
        if (wasMaximised) window.WindowState = WindowState.Maximized;
        Log.Info("Window moved off the customer screen: " + window.GetType().Name);
    }

    private static void CloseWindow()
    {
        // Also clears _placedOn, so KeepClear stops guarding a screen that no window is on.
        _window?.Close();
        _window = null;
        _placedOn = null;
    }

    private static void SetStatus(DisplayStatus status, string? text = null)
    {
        // If both status and text are unchanged, there is no log line and no event, so repeated
        // Place calls stay quiet.
        if (Status == status && StatusText == text) return;
        Status = status;
        StatusText = text;
        Log.Info("Customer screen: " + status + (string.IsNullOrEmpty(text) ? "" : " - " + text));
        // A subscriber that throws is logged. The status change still stands.
        try { StatusChanged?.Invoke(null, EventArgs.Empty); }
        catch (Exception ex) { Log.Error("Customer display status handler", ex); }
    }
}

/// <summary>One monitor's full rectangle in screen coordinates.</summary>
public struct MonitorInfo
{
    /// <summary>1-based, in the order Windows lists them.</summary>
    public int Number;
    public Int32Rect Bounds;
    public bool IsPrimary;

    /// <summary>
    /// For example: "#2 1920×1080".
    /// </summary>
    public string Description =>
        string.Format("#{0} {1}×{2}", Number, Bounds.Width, Bounds.Height);
}

/// <summary>
/// The monitors, as EnumDisplayMonitors lists them, and moving a window between them.
/// </summary>
public static class Monitors
{
    /// <summary>
    /// SetWindowPos flags SWP_NOZORDER and SWP_NOACTIVATE.
    /// </summary>
    private const uint NoZorder = 0x0004;
    private const uint NoActivate = 0x0010;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO info);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hWnd, out RECT rect);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);

    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public int dwFlags;
    }

    private delegate bool MonitorEnumProc(nint hMonitor, nint hdc, ref RECT rect, nint data);

    private struct RECT { public int left, top, right, bottom; }

    /// <summary>Every monitor Windows knows about, in the order it lists them.</summary>
    public static List<MonitorInfo> All()
    {
        var list = new List<MonitorInfo>();

        // The callback is only used during this synchronous call, so the lambda needs no reference
        // kept beyond it.
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (nint h, nint dc, ref RECT r, nint data) =>
        {
            // cbSize must be set to the struct size, or GetMonitorInfo fails.
            var info = new MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(MONITORINFO)) };
            if (GetMonitorInfo(h, ref info))
            {
                var bounds = info.rcMonitor;
                // A monitor whose info cannot be read is skipped and takes no number. Bit 1 of
                // dwFlags marks the primary monitor.
                list.Add(new MonitorInfo
                {
                    Number = list.Count + 1,
                    Bounds = new Int32Rect(bounds.left, bounds.top, bounds.right - bounds.left, bounds.bottom - bounds.top),
                    IsPrimary = (info.dwFlags & 1) != 0
                });
            }
            // Returning true continues the enumeration.
            return true;
        }, IntPtr.Zero);

        return list;
    }

    public static bool TryGetRect(nint hwnd, out PixelRect rect)
    {
        rect = default;
        if (!GetWindowRect(hwnd, out var r)) return false;
        // Right and Bottom are exclusive, so Width is Right - X.
        rect = new PixelRect { X = r.left, Y = r.top, Right = r.right, Bottom = r.bottom };
        return true;
    }

    /// <summary>Moves and resizes, with no change to stacking or focus.</summary>
    public static void Move(nint hwnd, int x, int y, int width, int height) =>
        SetWindowPos(hwnd, IntPtr.Zero, x, y, width, height, NoZorder | NoActivate);
}

/// <summary>Screen coordinates, in whole pixels.</summary>
public struct PixelRect
{
    public int X, Y, Right, Bottom;
    public int Width => Right - X;
    public int Height => Bottom - Y;
}
