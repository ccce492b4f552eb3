using System.Collections.Generic;
using System.Runtime.Serialization;

namespace GarraRia.Core.Devices
{
    /// <summary>
    /// The interface between a PROFILE (what a device says) and the BRAIN (what the till does
    /// with it).
    ///
    /// A profile describes the conversation in terms the brain understands:
    ///
    ///   frame       - what an unsolicited line looks like: ETX-terminated, fixed length, ...
    ///   poll        - the command to send every N ms to request a reading
    ///   parse       - a regex with named groups -> weight / unit / stable / ignored
    ///   commands    - name -> template, with {param} markers the brain fills in
    ///
    /// and nothing else. No roles, no printers, no selling.
    /// </summary>
    [DataContract]
    public class FrameSpec
    {
        /// <summary>Fixed-length mode: a frame starts with this byte, e.g. "02" (STX).</summary>
        [DataMember(Name = "start", Order = 1, EmitDefaultValue = false)] public string Start { get; set; }
        /// <summary>Terminator-mode end byte, e.g. "03" (ETX) or "0a" for plain lines.</summary>
        [DataMember(Name = "end", Order = 2, EmitDefaultValue = false)] public string End { get; set; }
        /// <summary>Fixed-length mode: a frame is exactly this many bytes. 0 = ETX-terminated.</summary>
        [DataMember(Name = "length", Order = 3, EmitDefaultValue = false)] public int Length { get; set; }
    }

    /// <summary>
    /// Sends Command repeatedly to request readings instead of waiting for unsolicited frames.
    /// </summary>
    [DataContract]
    public class PollSpec
    {
        /// <summary>Command (a key into Commands, or raw hex) sent to request a reading.</summary>
        [DataMember(Name = "command", Order = 1)] public string Command { get; set; }
        /// <summary>
        /// 0 is omitted when serialized, and a missing value reads back as 0.
        /// </summary>
        [DataMember(Name = "intervalMs", Order = 2, EmitDefaultValue = false)] public int IntervalMs { get; set; }
    }

    /// <summary>
    /// Turns frame text into a reading. With ImpliedDecimals 3, a reported "12345" means 12.345.
    /// </summary>
    [DataContract]
    public class ParseSpec
    {
        /// <summary>
        /// A regular expression over the frame's text, with named groups for weight, unit and
        /// stability.
        /// </summary>
        [DataMember(Name = "pattern", Order = 1)] public string Pattern { get; set; }
        /// <summary>
        /// Which letter in a named group means stable. Maps a letter to true/false:
        /// { "s": { "S": "true", "M": "false" } }.
        /// </summary>
        [DataMember(Name = "stableWhen", Order = 2, EmitDefaultValue = false)] public Dictionary<string, string> StableWhen { get; set; }
        /// <summary>Implied decimal places in the reported weight.</summary>
        [DataMember(Name = "impliedDecimals", Order = 3, EmitDefaultValue = false)] public int ImpliedDecimals { get; set; }
        /// <summary>Fixed unit when the device does not report one.</summary>
        [DataMember(Name = "unit", Order = 4, EmitDefaultValue = false)] public string Unit { get; set; }
    }

    /// <summary>
    /// A frame paired with the reading the profile's parse is expected to produce from it.
    /// </summary>
    [DataContract]
    public class ProfileSample
    {
        /// <summary>
        /// Input to the parse. The remaining members are the expected result.
        /// </summary>
        [DataMember(Name = "frame", Order = 1)] public string Frame { get; set; }
        /// <summary>What the parse produces.</summary>
        [DataMember(Name = "weight", Order = 2, EmitDefaultValue = false)] public decimal Weight { get; set; }
        [DataMember(Name = "unit", Order = 3, EmitDefaultValue = false)] public string Unit { get; set; }
        /// <summary>
        /// Unlike the other members, false is always written out.
        /// </summary>
        [DataMember(Name = "stable", Order = 4)] public bool Stable { get; set; }
        [DataMember(Name = "ignored", Order = 5, EmitDefaultValue = false)] public bool Ignored { get; set; }
    }
}
