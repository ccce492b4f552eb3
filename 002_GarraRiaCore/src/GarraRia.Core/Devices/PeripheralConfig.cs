/*
 * Holds and persists the till's peripheral settings and the catalog of device profiles.
 * PeripheralConfig maps each role name to a RoleConfig that names the chosen profile and the
 * values set for each profile. PeripheralStore loads that object from a JSON file at construction
 * and writes it back through a temporary file. ProfileCatalog gathers built-in profiles from the
 * defaults and then from the user's folder, validates each one, and keys them by id without regard
 * to case. It records problems in Errors instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace GarraRia.Core.Devices
{
    /// <summary>
    /// Which profile answers for each till role, and with what values.
    /// </summary>
    [DataContract]
    public class PeripheralConfig
    {
        [DataMember(Name = "roles", Order = 1)] public Dictionary<string, RoleConfig> Roles { get; set; } = new Dictionary<string, RoleConfig>();

        public PeripheralConfig() { }

        /// <summary>
        /// Gets the role's entry, creating it and any missing settings map along the way, so
        /// callers can write into the result without null checks. Merely asking for a role adds it
        /// to Roles.
        /// </summary>
        public RoleConfig Role(string role)
        {
            if (Roles == null) Roles = new Dictionary<string, RoleConfig>();
            RoleConfig r;
            if (!Roles.TryGetValue(role, out r) || r == null) Roles[role] = r = new RoleConfig();
            if (r.Settings == null) r.Settings = new Dictionary<string, Dictionary<string, string>>();
            return r;
        }

        /// <summary>
        /// Makes a deep copy by a JSON round trip, so edits to the clone leave this instance
        /// untouched. Normalize then fills any maps the round trip left null.
        /// </summary>
        public PeripheralConfig Clone() { return Json.Deserialize<PeripheralConfig>(Json.Serialize(this)).Normalize(); }

        public PeripheralConfig Normalize()
        {
            if (Roles == null) Roles = new Dictionary<string, RoleConfig>();
            // Null role entries are left as they are; only missing Settings maps on existing roles
            // are filled.
            foreach (var r in Roles.Values) if (r != null && r.Settings == null) r.Settings = new Dictionary<string, Dictionary<string, string>>();
            return this;
        }
    }

    [DataContract]
    public class RoleConfig
    {
        /// <summary>
        /// Which profile (by id) drives this role. Blank means the role is turned off.
        /// </summary>
        [DataMember(Name = "profile", Order = 1, EmitDefaultValue = false)] public string Profile { get; set; }
        /// <summary>values chosen from the profile's `settings`, per profile (switching keeps each profile's own values).</summary>
        [DataMember(Name = "settings", Order = 2)] public Dictionary<string, Dictionary<string, string>> Settings { get; set; } = new Dictionary<string, Dictionary<string, string>>();

        public bool IsEnabled { get { return !string.IsNullOrWhiteSpace(Profile); } }

        public Dictionary<string, string> ValuesOf(string profile)
        {
            Dictionary<string, string> values;
            // A profile with no stored values gets a new empty dictionary that is not kept in
            // Settings, so values added to it are not saved.
            return profile != null && Settings != null && Settings.TryGetValue(profile, out values) && values != null ? values : new Dictionary<string, string>();
        }
    }

    /// <summary>The peripherals file: where it is, and reading/writing it.</summary>
    public class PeripheralStore
    {
        public const string FileName = "peripherals.json";

        public PeripheralStore(string path)
        {
            Path = path;
            Current = Load();
        }

        public string Path { get; private set; }
        public PeripheralConfig Current { get; private set; }

        /// <summary>
        /// A missing, unreadable or malformed file yields an empty configuration, and the error is
        /// swallowed.
        /// </summary>
        private PeripheralConfig Load()
        {
            try
            {
                if (File.Exists(Path))
                    return (Json.Deserialize<PeripheralConfig>(File.ReadAllText(Path, Encoding.UTF8)) ?? new PeripheralConfig()).Normalize();
            }
            catch (Exception) { }
            return new PeripheralConfig();
        }

        /// <summary>
        /// Replaces the in-memory configuration without touching the file.
        /// </summary>
        public void Use(PeripheralConfig config) { Current = (config ?? new PeripheralConfig()).Normalize(); }

        public void Save(PeripheralConfig config)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            // The new content goes to a temporary file first, which then replaces or becomes the
            // real file, so a failed write leaves the previous file in place. Current changes only
            // after that succeeds, and unlike Use, the config is stored as given, without
            // Normalize.
            string tmp = Path + ".tmp";
            File.WriteAllText(tmp, ProfileCatalog.Indent(Json.Serialize(config)), new UTF8Encoding(false));
            if (File.Exists(Path))
                File.Replace(tmp, Path, null);
            else
                File.Move(tmp, Path);
            Current = config;
        }
    }

    /// <summary>
    /// The profiles the till knows: built-ins overlaid by the user's own files.
    /// </summary>
    public class ProfileCatalog
    {
        /// <summary>
        /// Keyed by profile id with case ignored, so "Scale1" and "scale1" are one profile and the
        /// one added later replaces the earlier.
        /// </summary>
        private readonly Dictionary<string, DeviceProfile> _profiles = new Dictionary<string, DeviceProfile>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Built-ins load before user files, so a user file with the same id overrides the built-in
        /// profile.
        /// </summary>
        public ProfileCatalog(string userFolder) { UserFolder = userFolder; LoadBuiltIn(); LoadUser(); }

        public string UserFolder { get; private set; }
        public List<string> Errors { get; private set; } = new List<string>();

        public IEnumerable<DeviceProfile> All { get { return _profiles.Values.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase); } }
        public IEnumerable<DeviceProfile> ForRole(string role) { return All.Where(p => string.Equals(p.Role, role, StringComparison.OrdinalIgnoreCase)); }

        public DeviceProfile Get(string id)
        {
            DeviceProfile p;
            return id != null && _profiles.TryGetValue(id, out p) ? p : null;
        }

        /// <summary>
        /// The built-in profiles from the defaults' devices, those that pass validation.
        /// </summary>
        public static List<DeviceProfile> BuiltIn(List<string> errors = null)
        {
            var all = new List<DeviceProfile>();
            foreach (var p in DefaultFiles.Load<DeviceProfile>("devices", errors))
            {
                string problem = Validate(p);
                if (problem != null)
                {
                    // Invalid built-ins are skipped. They are reported with a defaults path prefix
                    // when an error list is given, and dropped silently otherwise.
                    if (errors != null) errors.Add("defaults\\devices\\" + p.Id + ": " + problem);
                    continue;
                }
                all.Add(p);
            }
            return all;
        }

        private void LoadBuiltIn()
        {
            foreach (var p in BuiltIn(Errors)) Add(p);
        }

        private void LoadUser()
        {
            if (string.IsNullOrEmpty(UserFolder) || !Directory.Exists(UserFolder)) return;
            // Files are read in path order, so when two user files share an id, the one sorting
            // last wins. Each file has its own try, so a bad file is only recorded in Errors and
            // the rest still load.
            foreach (var file in Directory.GetFiles(UserFolder, "*.json").OrderBy(f => f))
            {
                try
                {
                    var p = Json.Deserialize<DeviceProfile>(File.ReadAllText(file, Encoding.UTF8));
                    p.Source = file;
                    string problem = Validate(p);
                    if (problem != null) { Errors.Add(Path.GetFileName(file) + ": " + problem); continue; }
                    Add(p);
                }
                catch (Exception ex) { Errors.Add(Path.GetFileName(file) + ": " + ex.Message); }
            }
        }

        private void Add(DeviceProfile p)
        {
            if (p == null || string.IsNullOrWhiteSpace(p.Id)) return;
            _profiles[p.Id] = p;
        }

        /// <summary>Adds a profile without touching disk.</summary>
        public void AddInMemory(DeviceProfile p)
        {
            Add(p);
        }

        public static string Validate(DeviceProfile p)
        {
            // Returns the first problem as a message, or null when there is none. Checks run in a
            // fixed order: required fields first, then field values, then every non-blank command
            // template, then the generic drawer's open command.
            if (p == null) return "Empty file";
            if (string.IsNullOrWhiteSpace(p.Id)) return "\"id\" is required";
            if (string.IsNullOrWhiteSpace(p.Role)) return "\"role\" is required";
            if (string.IsNullOrWhiteSpace(p.Driver)) return "\"driver\" is required";
            if (string.IsNullOrWhiteSpace(p.Name)) return "\"name\" is required";
            string fields = DeviceFields.Validate(p);
            if (fields != null) return fields;

            var templates = new List<string>();
            if (p.Commands != null) templates.AddRange(p.Commands.Values);
            foreach (string t in templates.Where(t => !string.IsNullOrWhiteSpace(t)))
            {
                string bad = CommandTemplate.Validate(t);
                if (bad != null) return bad + " (" + t + ")";
            }
            if (p.Driver == DeviceFactory.GenericDrawerId && p.Command("open") == null) return "\"commands.open\" is required";
            return null;
        }

        /// <summary>Validates a profile, writes it to the user folder and returns the file's path.</summary>
        public string Save(DeviceProfile p)
        {
            string problem = Validate(p);
            if (problem != null) throw new InvalidOperationException(problem);
            Directory.CreateDirectory(UserFolder);
            // Characters not allowed in file names become underscores, so id "scale/x" is written
            // as "scale_x.json". Two ids that differ only in such characters share one file.
            string safeName = new string(p.Id.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            string file = Path.Combine(UserFolder, safeName + ".json");
            File.WriteAllText(file, Indent(Json.Serialize(p)), new UTF8Encoding(false));
            // Source is set and the profile is added in memory, so the catalog reflects the saved
            // file without reloading.
            p.Source = file;
            Add(p);
            return file;
        }

        /// <summary>
        /// Pretty-prints compact JSON with two-space indents by tracking nesting depth and whether
        /// the scan is inside a string. For example, {"a":[1,2]} becomes six lines, {, "a": [, 1,,
        /// 2, ], }, indented by 0, 2, 4, 4, 2 and 0 spaces. Whitespace already between tokens is
        /// copied as is, and an empty {} still gets a blank indented line inside.
        /// </summary>
        public static string Indent(string json)
        {
            var sb = new StringBuilder();
            int depth = 0;
            bool inString = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (inString)
                {
                    if (c == '\\' && i + 1 < json.Length && json[i + 1] == '/')
                    {
                        // An escaped slash is written as a plain slash.
                        sb.Append('/'); i++;
                    }
                    else
                    {
                        sb.Append(c);
                        // The escaped character is copied together with its backslash, so an
                        // escaped quote does not end the string.
                        if (c == '\\' && i + 1 < json.Length) { sb.Append(json[++i]); }
                        else if (c == '"') inString = false;
                    }
                    continue;
                }
                switch (c)
                {
                    case '"': inString = true; sb.Append(c); break;
                    case '{': case '[': sb.Append(c).AppendLine().Append(new string(' ', ++depth * 2)); break;
                    case '}': case ']': sb.AppendLine().Append(new string(' ', --depth * 2)).Append(c); break;
                    case ',': sb.Append(c).AppendLine().Append(new string(' ', depth * 2)); break;
                    case ':': sb.Append(": "); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}
