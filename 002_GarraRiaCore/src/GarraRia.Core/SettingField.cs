using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace GarraRia.Core
{
    /// <summary>
    /// One setting on a settings form, as a device profile lists it. Its label is a text key, or
    /// texts per culture (e.g. { "en-US": "Port" }).
    /// </summary>
    [DataContract]
    public class SettingField
    {
        [DataMember(Name = "key", Order = 1)] public string Key { get; set; }
        /// <summary>text, choice, number, bool or secret; none for a standard field named by its key alone.</summary>
        [DataMember(Name = "type", Order = 2, EmitDefaultValue = false)] public string Type { get; set; }
        [DataMember(Name = "default", Order = 3, EmitDefaultValue = false)] public string Default { get; set; }
        [DataMember(Name = "labelKey", Order = 4, EmitDefaultValue = false)] public string LabelKey { get; set; }
        [DataMember(Name = "label", Order = 5, EmitDefaultValue = false)] public Dictionary<string, string> Label { get; set; }
        [DataMember(Name = "hintKey", Order = 6, EmitDefaultValue = false)] public string HintKey { get; set; }
        [DataMember(Name = "hint", Order = 7, EmitDefaultValue = false)] public Dictionary<string, string> Hint { get; set; }
        [DataMember(Name = "required", Order = 8, EmitDefaultValue = false)] public bool Required { get; set; }
        /// <summary>Where the choices come from: serialPorts, printers, paymentMethods, or a driver's own (locations).</summary>
        [DataMember(Name = "lookup", Order = 9, EmitDefaultValue = false)] public string Lookup { get; set; }
        /// <summary>The choices of a choice field.</summary>
        [DataMember(Name = "options", Order = 10, EmitDefaultValue = false)] public List<SettingOption> Options { get; set; }
        [DataMember(Name = "min", Order = 11, EmitDefaultValue = false)] public int? Min { get; set; }
        [DataMember(Name = "max", Order = 12, EmitDefaultValue = false)] public int? Max { get; set; }
        /// <summary>Shown only when another field has a given value.</summary>
        [DataMember(Name = "visibleWhen", Order = 13, EmitDefaultValue = false)] public SettingCondition VisibleWhen { get; set; }
        /// <summary>The value is found by pairing the device (the driver's setup actions).</summary>
        [DataMember(Name = "pairing", Order = 14, EmitDefaultValue = false)] public bool Pairing { get; set; }

        public bool IsVisible(IDictionary<string, string> values)
        {
            if (VisibleWhen == null) return true;
            string value;
            return values != null && values.TryGetValue(VisibleWhen.Key, out value)
                && string.Equals(value, VisibleWhen.Value, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString() { return Key; }
    }

    /// <summary>One choice of a choice field.</summary>
    [DataContract]
    public class SettingOption
    {
        [DataMember(Name = "value", Order = 1)] public string Value { get; set; }
        [DataMember(Name = "labelKey", Order = 2, EmitDefaultValue = false)] public string LabelKey { get; set; }
        [DataMember(Name = "label", Order = 3, EmitDefaultValue = false)] public Dictionary<string, string> Label { get; set; }
    }

    /// <summary>"Only when field <see cref="Key"/> has the value <see cref="Value"/>" (ignoring case).</summary>
    [DataContract]
    public class SettingCondition
    {
        [DataMember(Name = "key", Order = 1)] public string Key { get; set; }
        [DataMember(Name = "value", Order = 2)] public string Value { get; set; }
    }
}
