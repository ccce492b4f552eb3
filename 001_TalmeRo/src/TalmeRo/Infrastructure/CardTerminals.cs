using System;
using GarraRia.Core.Payments;
using GarraRia.Core.Devices;

namespace GarraRia.Infrastructure
{
    /// <summary>Access to the card terminal configured in the device settings.</summary>
    public static class CardTerminals
    {
        /// <summary>The configured card terminal, null when none is configured.</summary>
        public static ICardTerminal Current => GarraRia.Devices.DeviceManager.CardTerminal;

        /// <summary>True when a card terminal is configured.</summary>
        public static bool IsEnabled => Current != null;

        /// <summary>True when the given payment method is the one set up for the card terminal.</summary>
        public static bool Handles(string method) =>
            Current != null
            && string.Equals(method, ((IDevice)Current).Setup.Get("paymentMethod"),
                StringComparison.OrdinalIgnoreCase);

        /// <summary>True when a payment reference has the card terminal's reference format.</summary>
        public static bool IsTerminalReference(string reference) =>
            CardTerminalReference.TryParse(reference, out _, out _);
    }
}
