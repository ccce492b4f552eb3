/*
 * Carries a device profile's serial port settings as a data contract. Zero or null members are
 * left out when written, and parity and stop bits are kept as text.
 */
using System.IO.Ports;
using System.Runtime.Serialization;

namespace GarraRia.Core.Devices
{
    /// <summary>
    /// Spec of a profile's serial port.
    /// </summary>
    [DataContract]
    public class SerialDefaults
    {
        [DataMember(Name = "baud", Order = 1, EmitDefaultValue = false)] public int Baud { get; set; }
        [DataMember(Name = "dataBits", Order = 2, EmitDefaultValue = false)] public int DataBits { get; set; }
        [DataMember(Name = "parity", Order = 3, EmitDefaultValue = false)] public string Parity { get; set; }
        [DataMember(Name = "stopBits", Order = 4, EmitDefaultValue = false)] public string StopBits { get; set; }
    }
}
