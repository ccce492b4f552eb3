using System;
using GarraRia.Core.Devices;
using GarraRia.Infrastructure;

namespace GarraRia.Devices;

/// <summary>
/// One Display row in Hardware. <see cref="CustomerDisplay"/> does the work; this starts
/// and stops it and reports its status the way every other device in Hardware is shown,
/// so the second screen is checked the same way the printer and the drawer are.
/// </summary>
public class CustomerScreenDevice : IUiThreadDevice
{
    public DeviceSetup Setup { get; }
    public string Name => Setup.Name;
    public DeviceStatus Status { get; private set; } = DeviceStatus.Offline;
    public string? StatusText { get; private set; }

    public event EventHandler? StatusChanged;

    public CustomerScreenDevice(DeviceSetup setup) => Setup = setup;

    public void Start()
    {
        // Subscribe before Start so a status change raised while starting is not missed. Sync then
        // picks up the current state.
        CustomerDisplay.StatusChanged += OnDisplayStatus;
        CustomerDisplay.Start(Setup);
        Sync();
    }

    public void Dispose()
    {
        CustomerDisplay.StatusChanged -= OnDisplayStatus;
        CustomerDisplay.Stop(Setup);
    }

    /// <summary>
    /// Sync always runs on the UI thread, whatever thread raised the event. With no current
    /// Application, the update is dropped.
    /// </summary>
    private void OnDisplayStatus(object? sender, EventArgs e) =>
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(Sync));

    private void Sync()
    {
        // Any display state other than Online or Error shows as Offline.
        Status = CustomerDisplay.Status switch
        {
            DisplayStatus.Online => DeviceStatus.Online,
            DisplayStatus.Error => DeviceStatus.Error,
            _ => DeviceStatus.Offline
        };
        StatusText = Status == DeviceStatus.Online
            ? Loc.F("Display.ShownOn", CustomerDisplay.StatusText)
            : CustomerDisplay.StatusText;
        // A failing subscriber is logged rather than thrown into Start or the dispatcher.
        try { StatusChanged?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { Log.Error("Customer screen status handler", ex); }
    }
}
