namespace GarraRia.Core.Devices
{
    /// <summary>A cash drawer that can be told to open.</summary>
    public interface ICashDrawer
    {
        void Open();
    }
}
