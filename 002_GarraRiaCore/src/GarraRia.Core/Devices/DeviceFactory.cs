using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GarraRia.Core.Devices {
    /// <summary>
    /// One kind of device: the code that drives a family of hardware.
    /// </summary>
    public class DriverInfo {
        /// <summary>Matched against <see cref="DeviceProfile.Driver"/>.</summary>
        public string Id { get; set; }
        /// <summary>
        /// Compared with the profile's role ignoring case, both in Supports and before Create is
        /// called.
        /// </summary>
        public string Role { get; set; }
        public Func<DeviceSetup, IDevice> Create { get; set; }
    }

    /// <summary>
    /// Builds working devices from profiles. The drivers are the code, the profiles the data: a
    /// device that speaks a different dialect is a profile, not a new branch here.
    /// </summary>
    public class DeviceFactory {
        public const string GenericDrawerId = "drawer.generic";

        private readonly List<DriverInfo> _drivers = new List<DriverInfo>();

        public DeviceFactory(ProfileCatalog catalog, Action<byte[]> sendToReceiptPrinter = null) {
            Catalog = catalog;
            SendToReceiptPrinter = sendToReceiptPrinter;
            // The drawer's link is built from the same setup each time a drawer is created, so a
            // changed link setting takes effect on the next Create.
            Register(new DriverInfo { Id = GenericDrawerId, Role = DeviceRoles.CashDrawer, Create = s => new GenericDrawer(s, CreateLink(s)) });
            Register(new DriverInfo { Id = GarraRia.Core.Payments.SquareTerminal.Id, Role = DeviceRoles.CardTerminal, Create = s => new GarraRia.Core.Payments.SquareTerminal(s, null) });
        }

        public ProfileCatalog Catalog { get; }
        public Action<byte[]> SendToReceiptPrinter { get; }
        public IReadOnlyList<DriverInfo> Drivers { get { return _drivers; } }
        /// <summary>
        /// A driver with the same id, ignoring case, is replaced, so a later Register overrides a
        /// built-in. The replacement moves to the end of Drivers.
        /// </summary>
        public void Register(DriverInfo driver) { _drivers.RemoveAll(d => string.Equals(d.Id, driver.Id, StringComparison.OrdinalIgnoreCase)); _drivers.Add(driver); }
        public DriverInfo Driver(string id) { return _drivers.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase)); }

        /// <summary>
        /// False for a null profile, an unknown driver, or a driver whose role differs from the
        /// profile's.
        /// </summary>
        public bool Supports(DeviceProfile profile) {
            DriverInfo driver = profile == null ? null : Driver(profile.Driver);
            return driver != null && string.Equals(driver.Role, profile.Role, StringComparison.OrdinalIgnoreCase);
        }

        public IEnumerable<DeviceProfile> ProfilesFor(string role) { return Catalog.ForRole(role); }

        /// <summary>The object that knows the protocol of the profile's driver.</summary>
        public IDevice Create(DeviceSetup setup) {
            // The checks run in this order, and each throws with the profile id: missing profile,
            // role mismatch, then unknown driver.
            DeviceProfile profile = setup.Profile ?? throw new InvalidOperationException("No device profile");
            if (!string.Equals(profile.Role, setup.Role, StringComparison.OrdinalIgnoreCase)) { throw new InvalidOperationException("Profile " + profile.Id + " is for " + profile.Role + ", not " + setup.Role); }
            DriverInfo driver = Driver(profile.Driver) ?? throw new InvalidOperationException("Profile " + profile.Id + ": unknown driver \"" + profile.Driver + "\"");
            return driver.Create(setup);
        }

        /// <summary>The connection the setup says the device is on — serial, network or the receipt printer.</summary>
        public IDeviceLink CreateLink(DeviceSetup setup) {
            // setup.Link falls back to the profile's first link, or "none", and "none" ends in the
            // default branch.
            switch (setup.Link) {
                // A missing host or tcpPort reaches TcpLink as null or 0, which its constructor
                // rejects.
                case LinkKinds.Tcp: return new TcpLink(setup.Get(DeviceFields.Host), setup.Int(DeviceFields.TcpPort, 0));
                // The printer callback is checked on every write, not here, so a device on this
                // link can be created without a receipt printer. The failure comes on its first
                // write.
                case LinkKinds.Printer: return new PrinterLink(data => {
                        if (SendToReceiptPrinter == null) { throw new InvalidOperationException("No receipt printer is set up"); }
                        SendToReceiptPrinter(data);
                    }, "Receipt printer");
                // A USB printer model is built from the "printer" setting on each write.
                case LinkKinds.Spooler: return new PrinterLink(data => GarraRia.Core.Printing.RawPrinter.Send(new GarraRia.Core.Models.Printer { ConnectionType = "USB", UsbSystemName = setup.Get(DeviceFields.Printer) }, data), setup.Get(DeviceFields.Printer));
                // Missing serial values fall back to 9600 baud and 8 data bits. Parity and stop
                // bits stay null when blank.
                case LinkKinds.Serial: return new SerialLink(setup.Get(DeviceFields.Port), setup.Int(DeviceFields.Baud, 9600), setup.Int(DeviceFields.DataBits, 8), setup.Get(DeviceFields.Parity), setup.Get(DeviceFields.StopBits));
                default: throw new InvalidOperationException("Profile " + setup.Profile.Id + ": link \"" + setup.Link + "\" is not supported by this device");
            }
        }
    }

    /// <summary>
    /// A device as it is set up: the profile, plus the settings that were entered for it. Values are
    /// strings throughout.
    /// </summary>
    public class DeviceSetup {
        /// <summary>
        /// The values are copied into a case-insensitive dictionary, so later changes to the
        /// caller's dictionary don't reach this setup. Null gives an empty one.
        /// </summary>
        public DeviceSetup(string role, DeviceProfile profile, IDictionary<string, string> values) {
            Role = role;
            Profile = profile;
            Values = new Dictionary<string, string>(values ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        }

        public string Role { get; }
        /// <summary>The profile to use; may be null.</summary>
        public DeviceProfile Profile { get; }
        public IReadOnlyDictionary<string, string> Values { get; }
        /// <summary>
        /// The id is used when the profile has no name. Null without a profile.
        /// </summary>
        public string Name { get { return Profile?.Name ?? Profile?.Id; } }

        /// <summary>
        /// Blank or whitespace counts as missing and gives null. Other values are trimmed, so "
        /// COM3 " gives "COM3".
        /// </summary>
        public string Get(string key) { string value; return Values.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null; }
        /// <summary>
        /// Missing, blank or unparsable values give the fallback. Thousands separators are not
        /// allowed, so "9,600" also gives the fallback.
        /// </summary>
        public int Int(string key, int fallback) { int v; return int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : fallback; }
        /// <summary>
        /// Only a missing or blank value gives the fallback. Any other text is decided by
        /// SettingFields.IsTrue.
        /// </summary>
        public bool Bool(string key, bool fallback) { return Get(key) == null ? fallback : SettingFields.IsTrue(Get(key)); }

        /// <summary>
        /// The link chosen in the settings, else the profile's first link.
        /// </summary>
        public string Link { get { return Get(DeviceFields.Link) ?? (Profile == null ? LinkKinds.None : Profile.AllLinks.FirstOrDefault() ?? LinkKinds.None); } }

        /// <summary>
        /// What would make a running device different from the one described, so editing a setting
        /// can tell which of the two it is.
        /// </summary>
        public string Signature {
            // Keys are sorted ignoring case, so dictionary order never changes the result.
            // Example: "cashDrawer|d1|baud=9600|port=COM3".
            get { return Role + "|" + Profile?.Id + "|" + string.Join("|", Values.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).Select(kv => kv.Key + "=" + kv.Value)); }
        }
    }

    /// <summary>
    /// The settings a device profile's form shows. Connection options come from the profile's links,
    /// with the profile's serial defaults filled in. A profile with more than one connection gets a
    /// choice at <see cref="DeviceFields.Link"/>.
    /// </summary>
    public static class DeviceFields {
        public const string Link = "link", Port = "port", Baud = "baud", DataBits = "dataBits", Parity = "parity", StopBits = "stopBits", Host = "host", TcpPort = "tcpPort", Printer = "printer", CodePage = "codePage", PaperWidth = "paperWidth", Columns = "columns", Cut = "cut", AutoPrint = "autoPrint", Copies = "copies", OpenDrawerOnCash = "openDrawerOnCash", PaymentMethod = "paymentMethod", Monitor = "monitor", ImageFolder = "imageFolder", SlideSeconds = "slideSeconds";
        public const string LookupSerialPorts = "serialPorts", LookupPrinters = "printers", LookupPaymentMethods = "paymentMethods";

        // ------------------------------------------------------------- standard fields

        private static SettingOption Opt(string value, string labelKey = null, string label = null) { return new SettingOption { Value = value, LabelKey = labelKey, Label = label == null ? null : new Dictionary<string, string> { { "en-US", label } } }; }
        /// <summary>
        /// The label key is "DeviceField." plus the key, for example "DeviceField.baud".
        /// </summary>
        private static SettingField F(string key, string type, string def = null) { return new SettingField { Key = key, Type = type, Default = def, LabelKey = "DeviceField." + key }; }

        /// <summary>The settings every profile of a given shape gets, described once.</summary>
        public static SettingField Standard(string key) {
            // Every call builds a new field, so WithDefault and VisibleWhen can change the result
            // without touching other callers' copies.
            switch (key) {
                case Port: { SettingField f = F(Port, "text"); f.Required = true; f.Lookup = LookupSerialPorts; return f; }
                case Baud: { SettingField f = F(Baud, "choice", "9600"); f.Options = new[] { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 }.Select(b => Opt(b.ToString(System.Globalization.CultureInfo.InvariantCulture), label: b.ToString(System.Globalization.CultureInfo.InvariantCulture))).ToList(); return f; }
                case DataBits: { SettingField f = F(DataBits, "choice", "8"); f.Options = new List<SettingOption> { Opt("7", null, "7"), Opt("8", null, "8") }; return f; }
                case Parity: { SettingField f = F(Parity, "choice", "None"); f.Options = new[] { "None", "Odd", "Even", "Mark", "Space" }.Select(p => Opt(p, "DeviceField.parity." + p)).ToList(); return f; }
                // The stored values are the names "One", "OnePointFive" and "Two". The labels show
                // 1, 1.5 and 2.
                case StopBits: { SettingField f = F(StopBits, "choice", "One"); f.Options = new List<SettingOption> { Opt("One", null, "1"), Opt("OnePointFive", null, "1.5"), Opt("Two", null, "2") }; return f; }
                case Host: { SettingField f = F(Host, "text"); f.Required = true; return f; }
                case TcpPort: { SettingField f = F(TcpPort, "number", "9100"); f.Min = 1; f.Max = 65535; return f; }
                case Printer: { SettingField f = F(Printer, "text"); f.Required = true; f.Lookup = LookupPrinters; return f; }
                case CodePage: { SettingField f = F(CodePage, "choice", "437"); f.Options = new List<SettingOption> { Opt("437", null, "437 – USA / Standard"), Opt("858", null, "858 – Western Europe (€)"), Opt("850", null, "850 – Multilingual Latin I"), Opt("1252", null, "1252 – Windows Latin 1"), Opt("936", null, "936 – 简体中文 GBK"), Opt("866", null, "866 – Cyrillic") }; return f; }
                case PaperWidth: { SettingField f = F(PaperWidth, "choice", "80"); f.Options = new List<SettingOption> { Opt("58", null, "58 mm"), Opt("80", null, "80 mm") }; return f; }
                // "0" is the automatic choice.
                case Columns: { SettingField f = F(Columns, "choice", "0"); f.HintKey = "DeviceField.columns.Hint"; f.Options = new List<SettingOption> { Opt("0", "DeviceField.columns.Auto"), Opt("32", null, "32"), Opt("42", null, "42"), Opt("48", null, "48") }; return f; }
                case Cut: return F(Cut, "bool", "true");
                case AutoPrint: return F(AutoPrint, "bool", "true");
                case Copies: { SettingField f = F(Copies, "number", "1"); f.Min = 1; f.Max = 5; return f; }
                case OpenDrawerOnCash: { SettingField f = F(OpenDrawerOnCash, "bool", "true"); f.HintKey = "DeviceField.openDrawerOnCash.Hint"; return f; }
                case PaymentMethod: { SettingField f = F(PaymentMethod, "text", GarraRia.Core.Models.PaymentMethod.Card); f.Required = true; f.Lookup = LookupPaymentMethods; f.HintKey = "DeviceField.paymentMethod.Hint"; return f; }
                case Monitor: { SettingField f = F(Monitor, "number", "0"); f.Min = 0; f.Max = 9; f.HintKey = "DeviceField.monitor.Hint"; return f; }
                case ImageFolder: { SettingField f = F(ImageFolder, "text"); f.HintKey = "DeviceField.imageFolder.Hint"; return f; }
                case SlideSeconds: { SettingField f = F(SlideSeconds, "number", "8"); f.Min = 3; f.Max = 120; return f; }
                // Null marks a key as not standard. For and Validate rely on this.
                default: return null;
            }
        }

        /// <summary>Standard settings every profile of a role gets.</summary>
        public static IEnumerable<string> RoleFields(string role) {
            // Only card terminals get a role field.
            if (role == DeviceRoles.CardTerminal) { yield return PaymentMethod; }
        }

        /// <summary>Connection fields, including the choice only when the profile really has several.</summary>
        public static IEnumerable<SettingField> LinkFields(DeviceProfile profile) {
            // "none" is dropped, so a profile whose only link is none gets no connection fields.
            List<string> links = profile.AllLinks.Where(l => l != LinkKinds.None).ToList();
            if (links.Count == 0) { yield break; }
            bool multiple = links.Count > 1;
            if (multiple) {
                // The choice defaults to the first real link.
                SettingField choice = F(Link, "choice", links[0]);
                choice.Options = links.Select(l => Opt(l, "DeviceField.link." + l)).ToList();
                yield return choice;
            }

            // With a single link there is no choice, so its fields stay always visible.
            SettingField Visible(SettingField field, string kind) { if (multiple) { field.VisibleWhen = new SettingCondition { Key = Link, Value = kind }; } return field; }
            foreach (string kind in links) {
                // The printer link needs no settings, so it yields no fields.
                switch (kind) {
                    case LinkKinds.Serial:
                        // The profile's serial values replace the standard defaults only when they
                        // are positive or non-empty.
                        SerialDefaults serial = profile.Serial ?? new SerialDefaults();
                        yield return Visible(Standard(Port), kind);
                        yield return Visible(Standard(Baud).WithDefault(serial.Baud > 0 ? serial.Baud.ToString(System.Globalization.CultureInfo.InvariantCulture) : null), kind);
                        yield return Visible(Standard(DataBits).WithDefault(serial.DataBits > 0 ? serial.DataBits.ToString(System.Globalization.CultureInfo.InvariantCulture) : null), kind);
                        yield return Visible(Standard(Parity).WithDefault(serial.Parity), kind);
                        yield return Visible(Standard(StopBits).WithDefault(serial.StopBits), kind);
                        break;
                    case LinkKinds.Tcp:
                        yield return Visible(Standard(Host), kind);
                        yield return Visible(Standard(TcpPort), kind);
                        break;
                    case LinkKinds.Spooler:
                        // The name of the printer the spooler prints to.
                        yield return Visible(Standard(Printer), kind);
                        break;
                }
            }
        }

        /// <summary>
        /// A null or empty value keeps the existing default.
        /// </summary>
        private static SettingField WithDefault(this SettingField f, string value) { if (!string.IsNullOrEmpty(value)) { f.Default = value; } return f; }

        /// <summary>
        /// Fold the setup profile's connection and role fields with its plain fields. A same-key field
        /// replaces the connection definition, which lets a focused profile choose serial
        /// 9600/None/1/8 instead of the broader shared serial range.
        /// </summary>
        public static List<SettingField> For(DeviceProfile profile) {
            List<SettingField> result = new List<SettingField>();
            // A null profile gets no fields.
            if (profile == null) { return result; }
            result.AddRange(LinkFields(profile));
            result.AddRange(RoleFields(profile.Role).Select(Standard));

            foreach (SettingField field in profile.Fields ?? new List<SettingField>()) {
                if (field == null || string.IsNullOrWhiteSpace(field.Key)) { continue; }
                // A field without a type refers to a standard field: the standard definition is
                // used, with the profile's default if it gives one. A typed field is used exactly
                // as written.
                SettingField local = field.Type == null ? (Standard(field.Key) ?? field).WithDefault(field.Default) : field;
                int existing = result.FindIndex(f => string.Equals(f.Key, local.Key, StringComparison.OrdinalIgnoreCase));
                // A same-key field keeps the position of the field it replaces. New keys go after
                // the connection and role fields.
                if (existing >= 0) { result[existing] = local; } else { result.Add(local); }
            }
            return result;
        }

        /// <summary>
        /// Returns the first problem found, or null.
        /// </summary>
        public static string Validate(DeviceProfile profile) {
            foreach (SettingField local in profile.Fields ?? new List<SettingField>()) {
                // An untyped field must name a standard field.
                if (local != null && local.Type == null && Standard(local.Key) == null) { return "Field " + local.Key + ": not a standard field, \"type\" is required"; }
            }
            foreach (string link in profile.AllLinks) {
                if (link != LinkKinds.None && !LinkKinds.All.Contains(link)) { return "Unknown link \"" + link + "\" (use " + string.Join(" / ", LinkKinds.All) + ")"; }
            }
            // The merged list is checked last, with profile overrides already applied.
            return SettingFields.Validate(For(profile));
        }

        /// <summary>The setup a profile describes, the way the app uses it at run time.</summary>
        public static DeviceSetup Setup(string role, DeviceProfile profile, IDictionary<string, string> saved) {
            // The saved values are merged against the same field list the form shows.
            return new DeviceSetup(role, profile, SettingFields.Merge(For(profile), saved));
        }
    }

    /// <summary>
    /// Fixed role names. A profile's <c>role</c> is one of these, and a role's setting is a reference
    /// to a profile with that role.
    /// </summary>
    public static class DeviceRoles {
        public const string CashDrawer = "cashDrawer", Screen = "screen", CardTerminal = "cardTerminal";
        public static readonly string[] All = { CashDrawer, Screen, CardTerminal };
    }

    /// <summary>How a device is physically reached.</summary>
    public static class LinkKinds {
        public const string Serial = "serial", Tcp = "tcp", Spooler = "spooler", Printer = "printer", None = "none";
        /// <summary>
        /// "none" is not listed here but is still accepted as a link.
        /// </summary>
        public static readonly string[] All = { Serial, Tcp, Spooler, Printer };
    }
}
