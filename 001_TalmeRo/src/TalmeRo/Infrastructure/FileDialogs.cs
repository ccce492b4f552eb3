using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using GarraRia.Core.Services;

namespace GarraRia.Infrastructure
{
    /// <summary>Thin wrapper over WPF's common dialogs (which on modern Windows are the Explorer
    /// shell dialogs — touch-friendly) and the shell's folder picker (.NET Framework 4.6.2 has no
    /// managed folder dialog of that kind).</summary>
    public static partial class FileDialogs
    {
        public const string CsvFilter = "CSV (*.csv)|*.csv";

        /// <summary>IFileOpenDialog option flags and the display-name kind for a file-system path.</summary>
        private const uint FosPickFolders = 0x00000020;
        private const uint FosForceFileSystem = 0x00000040;
        private const uint FosPathMustExist = 0x00000800;
        private const uint SigdnFileSysPath = 0x80058000;

        [DllImport("shell32.dll", EntryPoint = "SHCreateItemFromParsingName", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(string path, IntPtr bindContext, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItem item);

        /// <summary>Asks where to save a CSV and writes UTF-8 (with BOM, so Excel detects the encoding).</summary>
        public static bool ExportCsv(string defaultName, string content)
        {
            // When exporting is not allowed, this returns false without showing a dialog or
            // logging anything.
            if (!AppHost.CanExport)
            {
                return false;
            }

            if (!SaveCsv(defaultName, content))
            {
                // The user closing the dialog is not an export.
                return false;
            }

            // This is logged only after the file has been written. The username can be null, and
            // the line still logs.
            Log.Info($"Exported {defaultName} by {AppHost.CurrentUser?.Username}");
            return true;
        }

        /// <summary>Saves <paramref name="content"/> through a save-file dialog as UTF-8 with a
        /// BOM (so Excel detects the encoding). Does not record an export.</summary>
        public static bool SaveCsv(string defaultName, string content)
        {
            var dialog = new SaveFileDialog { FileName = defaultName, Filter = CsvFilter, DefaultExt = ".csv" };
            if (dialog.ShowDialog() != true)
            {
                return false;
            }

            // new UTF8Encoding(true) writes the BOM. WriteAllText replaces any existing file at
            // the chosen path.
            File.WriteAllText(dialog.FileName, content, new UTF8Encoding(true));
            Toast.Success(Loc.F("Common.Saved", Path.GetFileName(dialog.FileName)));
            return true;
        }

        /// <summary>Asks for a single file to open.</summary>
        public static string OpenFile(string filter)
        {
            var dialog = new OpenFileDialog { Filter = filter };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        /// <summary>Asks where to save a file; returns null when canceled.</summary>
        public static string SaveFile(string defaultName, string filter)
        {
            var dialog = new SaveFileDialog { FileName = defaultName, Filter = filter };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        /// <summary>Shows the shell's folder picker (IFileOpenDialog with FOS_PICKFOLDERS), owned by
        /// the active window. Returns the chosen path, or null when canceled.</summary>
        public static string PickFolder(string title, string initialFolder)
        {
            // This COM object must be released, and the finally block does that on every path,
            // including cancel and exceptions.
            var dialog = (IFileOpenDialog)new FileOpenDialogCom();
            try
            {
                dialog.GetOptions(out uint options);
                // The dialog's existing options are kept. FosForceFileSystem limits the choice to
                // real file-system folders, so the SigdnFileSysPath name read later is a usable
                // path.
                dialog.SetOptions(options | FosPickFolders | FosForceFileSystem | FosPathMustExist);
                if (!string.IsNullOrEmpty(title))
                {
                    dialog.SetTitle(title);
                }

                // The folder is preset only when it exists and the shell item is created (0 is
                // S_OK). Otherwise the dialog opens at its own default.
                if (!string.IsNullOrEmpty(initialFolder) && Directory.Exists(initialFolder) &&
                    SHCreateItemFromParsingName(initialFolder, IntPtr.Zero, typeof(IShellItem).GUID, out var item) == 0)
                {
                    dialog.SetFolder(item);
                }

                // The owner is the active window, or the main window if none is active. With no
                // owner, the handle is IntPtr.Zero and the dialog is unowned.
                var owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ??
                    System.Windows.Application.Current?.MainWindow;
                var parent = owner == null ? IntPtr.Zero : new WindowInteropHelper(owner).Handle;
                // Show keeps its HRESULT (PreserveSig), so a cancel comes back as a non-zero value
                // and not as an exception.
                if (dialog.Show(parent) != 0)
                {
                    return null; // canceled
                }

                dialog.GetResult(out var result);
                result.GetDisplayName(SigdnFileSysPath, out var selected);
                return selected;
            }
            finally
            {
                Marshal.ReleaseComObject(dialog);
            }
        }

        #region Shell folder dialog interop.

        /// <summary>
        /// The members must stay in exactly this order because COM calls them by vtable slot. The
        /// parameterless members only fill slots and must never be called.
        /// </summary>
        [ComImport, Guid("d57c7288-d4ad-4768-be02-9d969532d960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileOpenDialog
        {
            [PreserveSig]
            int Show(IntPtr parent);

            void SetFileTypes();
            void SetFileTypeIndex();
            void GetFileTypeIndex();
            void Advise();
            void Unadvise();
            void SetOptions(uint options);
            void GetOptions(out uint options);
            void SetDefaultFolder(IShellItem item);
            void SetFolder(IShellItem item);
            void GetFolder();
            void GetCurrentSelection();
            void SetFileName();
            void GetFileName();
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel();
            void SetFileNameLabel();
            void GetResult(out IShellItem item);
        }

        /// <summary>
        /// The same slot-order rule applies here. GetDisplayName is the only member that is called.
        /// </summary>
        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler();
            void GetParent();
            void GetDisplayName(uint sigdn, [MarshalAs(UnmanagedType.LPWStr)] out string name);
            void GetAttributes();
            void Compare();
        }

        #endregion
    }
}
