namespace GarraRia.Devices
{
    /// <summary>State of the customer screen: not shown, shown on a monitor, or not shown because of a problem.</summary>
    public enum DisplayStatus
    {
        Off,
        Online,
        /// <summary>
        /// Set while no suitable monitor is found; it is cleared when one appears.
        /// </summary>
        Error
    }
}
