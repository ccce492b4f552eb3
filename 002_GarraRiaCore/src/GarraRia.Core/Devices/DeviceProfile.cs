using System.Collections.Generic;
using System.Runtime.Serialization;

namespace GarraRia.Core.Devices {
    /// <summary>
    /// A peripheral model with its command set, usable as it stands or as the starting point for one
    /// with odd firmware. The profile says what it describes through its id, role and driver.
    /// </summary>
    [DataContract]
    public class DeviceProfile {
        /// <summary>
        /// Order sets the written member order. The gaps before 20, 30 and 40 keep each group
        /// apart.
        /// </summary>
        [DataMember(Name = "id", Order = 1)] public string Id { get; set; }
        [DataMember(Name = "role", Order = 2)] public string Role { get; set; }
        [DataMember(Name = "name", Order = 3)] public string Name { get; set; }
        /// <summary>Which of the app's drivers runs this device.</summary>
        [DataMember(Name = "driver", Order = 4)] public string Driver { get; set; }
        [DataMember(Name = "description", Order = 5, EmitDefaultValue = false)] public Dictionary<string, string> Description { get; set; }

        /// <summary>
        /// The connection kinds the device supports. A device that talks one way lists one. One listing
        /// more than one is given a choice at <see cref="DeviceFields.Link"/>.
        /// </summary>
        [DataMember(Name = "links", Order = 6, EmitDefaultValue = false)] public List<string> Links { get; set; }
        /// <summary>
        /// The device's own settings, one per entry. Any standard setting can be listed by its key alone.
        /// </summary>
        [DataMember(Name = "fields", Order = 7, EmitDefaultValue = false)] public List<SettingField> Fields { get; set; }
        /// <summary>The serial settings this device needs.</summary>
        [DataMember(Name = "serial", Order = 8, EmitDefaultValue = false)] public SerialDefaults Serial { get; set; }
        /// <summary>This device's name in other places it may be configured.</summary>
        [DataMember(Name = "names", Order = 9, EmitDefaultValue = false)] public Dictionary<string, string> Names { get; set; }
        /// <summary>
        /// Source has no DataMember, so serialization never writes or reads it. A profile loaded
        /// from data keeps Source null, and so counts as built in, until the loader sets it.
        /// </summary>
        public string Source { get; set; }
        [DataMember(Name = "frame", Order = 10, EmitDefaultValue = false)] public FrameSpec Frame { get; set; }
        [DataMember(Name = "poll", Order = 11, EmitDefaultValue = false)] public PollSpec Poll { get; set; }
        [DataMember(Name = "tare", Order = 12, EmitDefaultValue = false)] public string Tare { get; set; }
        [DataMember(Name = "zero", Order = 13, EmitDefaultValue = false)] public string Zero { get; set; }
        /// <summary>The shape of what the device sends back.</summary>
        [DataMember(Name = "parse", Order = 14, EmitDefaultValue = false)] public ParseSpec Parse { get; set; }

        /// <summary>The screen's own size.</summary>
        [DataMember(Name = "cols", Order = 20, EmitDefaultValue = false)] public int Cols { get; set; }
        /// <summary>
        /// With EmitDefaultValue off, a zero size is not written and reads back as zero, so zero
        /// means the profile gives no size.
        /// </summary>
        [DataMember(Name = "rows", Order = 21, EmitDefaultValue = false)] public int Rows { get; set; }
        /// <summary>
        /// The device's command set — bytes, formats, commands — in the dialect's own spelling.
        /// </summary>
        [DataMember(Name = "commands", Order = 30, EmitDefaultValue = false)] public Dictionary<string, string> Commands { get; set; }

        [DataMember(Name = "samples", Order = 40, EmitDefaultValue = false)] public List<ProfileSample> Samples { get; set; }

        /// <summary>A profile without a source is built in.</summary>
        public bool IsBuiltIn { get { return Source == null; } }

        /// <summary>
        /// A missing key, a null Commands map and a blank or whitespace-only value all return null,
        /// so callers need only check for null.
        /// </summary>
        public string Command(string name) { string value; return Commands != null && Commands.TryGetValue(name, out value) && !string.IsNullOrWhiteSpace(value) ? value : null; }
        /// <summary>The listed links, or none.</summary>
        public IList<string> AllLinks { get { return Links ?? new List<string>(); } }
        /// <summary>
        /// Falls back to Id only when Name is null. An empty Name is returned as it stands.
        /// </summary>
        public override string ToString() { return Name ?? Id; }
    }
}
