using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GarraRia.Core.Devices
{
    /// <summary>
    /// What a driver can do for its settings form: answer a field's lookup, and pair a device
    /// (the pairing's value goes into the field marked <see cref="SettingField.Pairing"/>).
    /// </summary>
    public interface IDeviceSetupActions
    {
        Task<IList<DeviceOption>> LookupAsync(string lookup, CancellationToken cancel);
        Task<DevicePairing> StartPairingAsync(string name, CancellationToken cancel);
        Task<DevicePairing> CheckPairingAsync(string pairingId, CancellationToken cancel);
    }
}
