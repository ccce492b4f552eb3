using System.Runtime.InteropServices;

namespace GarraRia.Infrastructure
{
    public static partial class FileDialogs
    {
        /// <summary>The shell's file open dialog (CLSID_FileOpenDialog); used through <see cref="IFileOpenDialog"/>.</summary>
        [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
        private class FileOpenDialogCom
        {
        }
    }
}
