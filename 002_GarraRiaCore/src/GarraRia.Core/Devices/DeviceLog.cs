using System;

namespace GarraRia.Core.Devices
{
    /// <summary>Diagnostic sink the drivers report into; does nothing by default.</summary>
    public static class DeviceLog
    {
        public static Action<string> Info { get; set; } = _ => { };
        public static Action<string, Exception> Error { get; set; } = (_, __) => { };
    }

    /// <summary>One device option: what goes to the device, and what the operator sees.</summary>
    public class DeviceOption
    {
        public string Value { get; set; }
        public string Label { get; set; }
        public override string ToString() => Label ?? Value;
    }

    /// <summary>One device pairing request.</summary>
    public class DevicePairing
    {
        public string Id { get; set; }
        public string Code { get; set; }
        public bool Paired { get; set; }
        public bool Expired { get; set; }
        public string Value { get; set; }
    }
}
