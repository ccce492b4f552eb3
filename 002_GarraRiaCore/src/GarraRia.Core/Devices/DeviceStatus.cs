namespace GarraRia.Core.Devices
{
    /// <summary>Where a device stands; shown as "Devices.Status." + the name.</summary>
    public enum DeviceStatus
    {
        /// <summary>Opening its link, or not known yet.</summary>
        Connecting,
        Online,
        /// <summary>Not shown or not in use (the customer screen when it is off).</summary>
        Offline,
        /// <summary>Failed; the status text says why.</summary>
        Error
    }
}
