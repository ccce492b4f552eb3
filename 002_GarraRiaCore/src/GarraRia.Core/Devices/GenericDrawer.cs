namespace GarraRia.Core.Devices
{
    /// <summary>Cash drawer opened by the profile's "open" command sent over its device link.</summary>
    public class GenericDrawer : DeviceBase, ICashDrawer
    {
        readonly byte[] _open;

        public GenericDrawer(DeviceSetup setup, IDeviceLink link) : base(setup, link)
        {
            _open = CommandTemplate.Build(setup.Profile.Command("open"));
        }

        public void Open() => Post(() => Send(_open));
    }
}
