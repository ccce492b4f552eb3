using System.Collections.Generic;
using System.Runtime.Serialization;

namespace GarraRia.Core
{
    /// <summary>The update manifest: the latest version and its release notes per UI language.</summary>
    [DataContract]
    public class ReleaseInfo
    {
        [DataMember(Name = "version", Order = 1)] public string Version { get; set; }

        /// <summary>Release notes keyed by culture, e.g. <c>{"en-US": "..."}</c>.</summary>
        [DataMember(Name = "notes", Order = 2, EmitDefaultValue = false)] public Dictionary<string, string> Notes { get; set; }

        /// <summary>The notes in the given language (or the nearest one); empty when there are none, never null.</summary>
        public string NotesFor(string cultureCode)
        {
            return Notes == null ? "" : SettingFields.Text(Notes, cultureCode, "") ?? "";
        }
    }
}
