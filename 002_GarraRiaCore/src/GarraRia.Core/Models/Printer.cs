using System;
using GarraRia.Core.Data;

namespace GarraRia.Core.Models
{
    [Table("printers")]
    public class Printer
    {
        public string Id { get; set; } = Ids.New();
        public string MerchantId { get; set; }
        public string Name { get; set; }
        /// <summary>A PrinterLocation value.</summary>
        public string Location { get; set; } = PrinterLocation.Front;
        public string ConnectionType { get; set; } = "NETWORK";   // NETWORK | USB
        public string IpAddress { get; set; }
        public string Port { get; set; } = "9100";
        public string UsbSystemName { get; set; }                  // Windows printer-queue name for USB
        /// <summary>Print automatically.</summary>
        public bool IsAutoPrint { get; set; }
        public bool IsActive { get; set; } = true;
        /// <summary>Encoding name used for receipt text.</summary>
        public string CharacterSet { get; set; } = "windows-1252";
        public DateTime CreatedAt { get; set; } = Clock.Now;
        public DateTime? UpdatedAt { get; set; }
        /// <summary>False for USB-queue output, true otherwise.</summary>
        [NotMapped] public bool IsNetwork { get { return !string.Equals(ConnectionType, "USB", StringComparison.OrdinalIgnoreCase); } }
        /// <summary>Display target: "ip:port" for network, queue name for USB.</summary>
        [NotMapped] public string Target { get { return IsNetwork ? IpAddress + ":" + (string.IsNullOrWhiteSpace(Port) ? "9100" : Port) : UsbSystemName; } }
    }
}
