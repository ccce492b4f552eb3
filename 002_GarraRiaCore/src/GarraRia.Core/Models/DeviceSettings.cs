namespace GarraRia.Core.Models
{
    /// <summary>
    /// Settings local to one device.
    /// </summary>
    public class DeviceSettings
    {
        public bool FullScreen { get; set; }
        public string LastUsername { get; set; }

        /// <summary>
        /// Name under which this device registers, overriding the machine name.
        /// </summary>
        public string TerminalName { get; set; }

        public string ReceiptPrinterId { get; set; }
        public string BackupFolder { get; set; }
        public string Language { get; set; } = "en-US";
        public string Theme { get; set; } = "light";
        public int AutoLockMinutes { get; set; } = 10;

        public bool CustomerScreenEnabled { get; set; } = true;
        public int CustomerScreenMonitor { get; set; }
        public string CustomerScreenFolder { get; set; }
    }
}
