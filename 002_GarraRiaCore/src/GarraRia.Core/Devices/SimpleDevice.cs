using System;

namespace GarraRia.Core.Devices
{
    /// <summary>
    /// IDevice for devices with no link of their own: always online, and
    /// <see cref="StatusChanged"/> never raises.
    /// </summary>
    public abstract class SimpleDevice : IDevice
    {
        protected SimpleDevice(DeviceSetup setup, string statusText = null)
        {
            Setup = setup;
            StatusText = statusText;
        }

        public DeviceSetup Setup { get; }
        public string Name => Setup.Name;
        public DeviceStatus Status => DeviceStatus.Online;
        public string StatusText { get; }
        public event EventHandler StatusChanged { add { } remove { } }

        public virtual void Start() { }
        public virtual void Dispose() { }
    }
}
