namespace GarraRia.Core.Native
{
    /// <summary>Public entry point to the native core.</summary>
    public static class NativeEngine
    {
        /// <summary>True when the native core loaded and reports the expected interface version.</summary>
        public static bool Init()
        {
            return ElletorNative.Available;
        }

        public static string LoadError
        {
            get { return ElletorNative.Available ? null : ElletorNative.LoadError; }
        }
    }
}
