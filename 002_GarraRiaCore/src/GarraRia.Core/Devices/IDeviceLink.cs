using System;

namespace GarraRia.Core.Devices
{
    /// <summary>The channel a device's bytes travel over: serial, TCP, the receipt printer or a printer queue.</summary>
    public interface IDeviceLink : IDisposable
    {
        event Action<byte[]> Received;
        bool IsOpen { get; }
        string Description { get; }
        void Open();
        void Close();
        void Write(byte[] data);
    }
}
