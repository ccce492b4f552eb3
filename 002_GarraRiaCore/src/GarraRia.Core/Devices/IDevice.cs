using System;

namespace GarraRia.Core.Devices
{
    /// <summary>One running peripheral, built by <see cref="DeviceFactory"/> from its setup.</summary>
    public interface IDevice : IDisposable
    {
        DeviceSetup Setup { get; }
        string Name { get; }
        DeviceStatus Status { get; }
        /// <summary>What the status is about: the link, or the error message.</summary>
        string StatusText { get; }
        event EventHandler StatusChanged;
        void Start();
    }
}
