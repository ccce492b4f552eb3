/*
 * Runs one device per peripheral role, built from the saved peripheral config (PeripheralStore)
 * and the device profiles found in the profile folder (ProfileCatalog). Start hooks up logging and
 * the printing service's drawer lookup. It then loads the catalog and factory, seeds the config
 * from legacy customer-screen settings if needed, and calls Apply. Apply compares each role's
 * setup signature with that of the running device and restarts only roles that changed. Device
 * status events are passed to the UI dispatcher and re-raised as Changed. Problems and
 * CheckAfterStartup turn errors into a startup report.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GarraRia.Core;
using GarraRia.Core.Devices;
using GarraRia.Core.Payments;
using GarraRia.Core.Printing;
using GarraRia.Infrastructure;

namespace GarraRia.Devices
{
    public static class DeviceManager
    {
        private class Entry
        {
            /// <summary>
            /// Signature of the setup the device was started with; Apply compares it with the
            /// current setup to decide whether to restart.
            /// </summary>
            public string Signature;
            public IDevice Device;
        }

        static readonly Dictionary<string, Entry> Devices = new Dictionary<string, Entry>();
        static PeripheralStore _store;
        public static ProfileCatalog Catalog { get; private set; }
        public static DeviceFactory Factory { get; private set; }

        public static event EventHandler Changed;

        public static string ProfileFolder => Path.Combine(AppHost.DataDirectory, "devices");

        public static PeripheralStore Store
        {
            // The store is created on first access, using the data directory current at that time.
            get { return _store ?? (_store = new PeripheralStore(Path.Combine(AppHost.DataDirectory, "peripherals.json"))); }
        }

        public static ICashDrawer Drawer { get { return Get("cashDrawer") as ICashDrawer; } }
        public static ICardTerminal CardTerminal { get { return Get("cardTerminal") as ICardTerminal; } }

        /// <summary>
        /// Returns a copied list, so callers can iterate while Apply or Remove change the
        /// dictionary.
        /// </summary>
        public static IEnumerable<IDevice> All { get { return Devices.Values.Select(e => e.Device).ToList(); } }

        public static IDevice Get(string role)
        {
            Entry e;
            return Devices.TryGetValue(role, out e) ? e.Device : null;
        }

        public static void Start()
        {
            // Order matters: ReloadCatalog must run before Apply, because Configured reads Catalog
            // and Create uses Factory. MigrateLegacy must run before Apply, so a first run already
            // has config to apply. The Drawer hook is a lambda, so it reads the current device
            // after every restart.
            DeviceLog.Info = s => Log.Info(s);
            DeviceLog.Error = (s, ex) => Log.Error(s, ex);
            AppHost.Services.Printing.Drawer = () => Drawer;
            ReloadCatalog();
            MigrateLegacy();
            Apply();
        }

        public static void ReloadCatalog()
        {
            Catalog = new ProfileCatalog(ProfileFolder);
            foreach (string err in Catalog.Errors)
            {
                Log.Error("Device profile: " + err, null);
            }
            Factory = new DeviceFactory(Catalog, data => AppHost.Services.Printing.SendRaw(data));
            BuiltInDrivers.Register(Factory);
            // Blanking stored signatures makes them differ from any non-null setup signature. The
            // next Apply then rebuilds those devices with the new catalog and factory.
            foreach (var e in Devices.Values)
            {
                e.Signature = null;
            }
        }

        public static DeviceSetup SetupFor(string role, DeviceProfile profile, IDictionary<string, string> saved)
        {
            // Saved values are copied into a case-insensitive dictionary, so a null saved set
            // becomes empty and the caller's dictionary is left untouched. Secret fields are
            // decrypted only in the copy.
            var settings = new Dictionary<string, string>(saved ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var f in DeviceFields.For(profile).Where(f => f.Type == "secret"))
            {
                string v;
                if (settings.TryGetValue(f.Key, out v)) settings[f.Key] = DeviceSecrets.Unprotect(v);
            }
            return DeviceFields.Setup(role, profile, settings);
        }

        static Dictionary<string, DeviceSetup> Configured()
        {
            var result = new Dictionary<string, DeviceSetup>();
            foreach (string role in DeviceRoles.All)
            {
                RoleConfig cfg;
                // Roles with no config entry, or with IsEnabled false, get no setup; Apply then
                // stops any device still running for them.
                var rc = Store.Current.Roles != null && Store.Current.Roles.TryGetValue(role, out cfg) ? cfg : null;
                if (rc == null || !rc.IsEnabled) continue;

                // An unknown profile id still yields a placeholder setup with driver "?", so
                // Create turns it into a BrokenDevice instead of silently dropping the role.
                var profile = Catalog.Get(rc.Profile) ?? new DeviceProfile { Id = rc.Profile, Role = role, Name = rc.Profile, Driver = "?" };
                result[role] = SetupFor(role, profile, rc.ValuesOf(rc.Profile));
            }
            return result;
        }

        //Recompares configured roles with the running ones by signature and restarts only changed ones
        public static void Apply()
        {
            var configs = Configured();
            // Removes roles that are no longer configured or whose signature changed, waiting up
            // to 500 ms. The loop below then recreates changed roles, because they are no longer
            // in Devices; unchanged roles are skipped.
            Remove(Devices.Keys.Where(role => !configs.TryGetValue(role, out var c) || c.Signature != Devices[role].Signature).ToList(), 500);

            foreach (var kv in configs)
            {
                if (Devices.ContainsKey(kv.Key)) continue;
                var device = Create(kv.Value);
                // The entry is stored before Start, so a device whose Start throws stays
                // registered and its status stays visible.
                Devices[kv.Key] = new Entry { Signature = kv.Value.Signature, Device = device };
                device.StatusChanged += OnStatusChanged;
                try { device.Start(); }
                catch (Exception ex) { Log.Error("Start device " + kv.Key, ex); }
            }
            RaiseChanged();
        }

        public static void Stop()
        {
            // Shutdown gives devices 3000 ms to dispose, against 500 ms for restarts during Apply.
            Remove(Devices.Keys.ToList(), StopTimeoutMs);
        }

        const int StopTimeoutMs = 3000;

        static IDevice Create(DeviceSetup setup)
        {
            try
            {
                // Checking the catalog again turns a placeholder profile into a localized "profile
                // missing" message. That error, like any factory exception, becomes a
                // BrokenDevice.
                if (Catalog.Get(setup.Profile.Id) == null) throw new InvalidOperationException(Loc.F("Devices.Problem.ProfileMissing", setup.Profile.Id));
                return Factory.Create(setup);
            }
            catch (Exception ex)
            {
                Log.Error("Create device " + setup.Role + " (" + setup.Profile.Id + ")", ex);
                return new BrokenDevice(setup, ex.Message);
            }
        }

        static void Remove(IList<string> roles, int timeoutMs)
        {
            var tasks = new List<Task>();
            foreach (string role in roles)
            {
                // The device is taken out of the dictionary and unsubscribed before disposal, so a
                // status event raised while it shuts down doesn't trigger Changed.
                var device = Devices[role].Device;
                Devices.Remove(role);
                device.StatusChanged -= OnStatusChanged;
                // Devices implementing IUiThreadDevice are disposed right away on the calling
                // thread. Others are disposed in parallel on the thread pool.
                if (device is IUiThreadDevice)
                {
                    try { device.Dispose(); } catch (Exception ex) { Log.Error("Stop device " + role, ex); }
                    continue;
                }
                tasks.Add(Task.Run(() => { try { device.Dispose(); } catch (Exception ex) { Log.Error("Stop device " + role, ex); } }));
            }
            // On timeout the wait is abandoned and logged; unfinished dispose tasks keep running
            // in the background.
            if (tasks.Count > 0 && !Task.WaitAll(tasks.ToArray(), timeoutMs))
            {
                Log.Error("Some devices did not stop within " + timeoutMs + " ms; continuing", null);
            }
        }

        static void OnStatusChanged(object sender, EventArgs e)
        {
            // Status events can arrive on any thread, so Changed is raised later on the
            // application dispatcher. With no current application the event is dropped.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            dispatcher.BeginInvoke((Action)RaiseChanged);
        }

        static void RaiseChanged()
        {
            // Each handler is called on its own, so one that throws is logged and the rest still
            // run.
            foreach (EventHandler h in Changed?.GetInvocationList() ?? new Delegate[0])
            {
                try { h(null, EventArgs.Empty); }
                catch (Exception ex) { Log.Error("Device status handler", ex); }
            }
        }

        public static string DisplayName(DeviceProfile profile)
        {
            // Picks the profile's name for the current language code, falling back to Name and
            // then Id.
            return profile == null ? null : SettingFields.Text(profile.Names, Loc.CurrentCode, profile.Name ?? profile.Id);
        }

        public static string StatusLine(IDevice d)
        {
            if (d == null) return Loc.T("Devices.Status.Disabled");
            string text = Loc.T("Devices.Status." + d.Status);
            // For example, a localized "Error" status followed by " · " and the device's own
            // StatusText; just the status when the text is empty.
            return string.IsNullOrEmpty(d.StatusText) ? text : text + " · " + d.StatusText;
        }

        //migration from older versions: customer screen settings were separate; if there is no peripherals.json yet - seed it from them
        static void MigrateLegacy()
        {
            try
            {
                // Migration runs only when peripherals.json doesn't exist. Store.Save is called
                // even if no screen was enabled.
                if (File.Exists(Store.Path)) return;
                var p = new PeripheralConfig();
                var device = AppHost.Device?.Current;
                if (device != null && device.CustomerScreenEnabled)
                {
                    var screen = p.Role("screen");
                    screen.Profile = BuiltInDrivers.Screen;
                    var values = new Dictionary<string, string>();
                    // A monitor number is copied only when positive, and the folder only when
                    // non-blank; otherwise the setting is left out.
                    if (device.CustomerScreenMonitor > 0) values["monitor"] = device.CustomerScreenMonitor.ToString();
                    if (!string.IsNullOrWhiteSpace(device.CustomerScreenFolder)) values["imageFolder"] = device.CustomerScreenFolder;
                    screen.Settings[BuiltInDrivers.Screen] = values;
                }
                Store.Save(p);
            }
            catch (Exception ex) { Log.Error("Migrate peripherals", ex); }
        }

        //what is configured but not working - for the automatic check after startup;
        //an in-flight poll isn't counted - it isn't known yet
        public static List<string> Problems()
        {
            var problems = new List<string>();
            // Catalog load errors come first. After them come devices in Error, except the
            // customer screen, which is left out of the report.
            problems.AddRange((Catalog?.Errors ?? Enumerable.Empty<string>()).Select(e => Loc.T("Devices.Problem.Profile") + " " + e));
            foreach (var d in All.Where(d => d.Status == DeviceStatus.Error && d.Setup.Role != "screen"))
            {
                problems.Add(Loc.T("Devices.Role." + d.Setup.Role + ".Title") + ": " + StatusLine(d));
            }
            return problems;
        }

        //polls until nothing is polling (or gives up) - a device that is simply slow to open a port isn't reported
        public static void CheckAfterStartup(int maxSeconds = 6)
        {
            var started = DateTime.UtcNow;
            // The timer runs on the dispatcher thread and checks every 500 ms. It stops once no
            // device is Connecting, or after maxSeconds (at most about 12 ticks with the default
            // 6). Only a non-empty problem list is logged and shown.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            timer.Tick += (s, e) =>
            {
                try
                {
                    if (All.All(d => d.Status != DeviceStatus.Connecting) || (DateTime.UtcNow - started).TotalSeconds >= maxSeconds)
                    {
                        timer.Stop();
                        var problems = Problems();
                        if (problems.Count == 0) return;
                        Log.Info("Device check: " + string.Join(" | ", problems));
                        Prompt.Error(Loc.T("Devices.Problem.Intro") + "\n\n• " + string.Join("\n• ", problems) + "\n\n" + Loc.T("Devices.Problem.Hint"), Loc.T("Devices.Problem.Title"));
                    }
                }
                catch (Exception ex)
                {
                    // Any exception stops the timer, so a failing check isn't repeated every tick.
                    timer.Stop();
                    Log.Error("Device check", ex);
                }
            };
            timer.Start();
        }

        //stands in for a device that couldn't be created - so the screen and the check see the error, not just the log
        class BrokenDevice : IDevice
        {
            /// <summary>
            /// Status is always Error and StatusText holds the creation error. StatusChanged
            /// ignores subscriptions, and Start and Dispose do nothing, since the status never
            /// changes.
            /// </summary>
            public BrokenDevice(DeviceSetup setup, string error) { Setup = setup; StatusText = error; Name = setup.Name; }
            public DeviceSetup Setup { get; }
            public string Name { get; }
            public DeviceStatus Status { get { return DeviceStatus.Error; } }
            public string StatusText { get; }
            public event EventHandler StatusChanged { add {} remove {} }
            public void Start() {}
            public void Dispose() {}
        }
    }

    public static class BuiltInDrivers
    {
        public const string Screen = "screen.wpf";

        public static void Register(DeviceFactory factory)
        {
            // The screen driver is registered on every new factory in ReloadCatalog. MigrateLegacy
            // uses the same id as the screen role's profile.
            factory.Register(new DriverInfo { Id = Screen, Role = "screen", Create = s => new CustomerScreenDevice(s) });
        }
    }
}
