using GarraRia.Core.Devices;

namespace GarraRia.Devices
{
    /// <summary>A device that lives on the UI thread: it is disposed there, synchronously, not on a worker.</summary>
    public interface IUiThreadDevice : IDevice
    {
    }
}
