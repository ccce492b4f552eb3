using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace GarraRia.Infrastructure
{
    /// <summary>Shows and hides the touch keyboard: toggles a running TabTip through its COM
    /// interface, otherwise starts TabTip, and falls back to the On-Screen Keyboard.</summary>
    public static class TouchKeyboard
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetDesktopWindow();

        public static void Toggle()
        {
            try
            {
                if (ToggleTabTip())
                {
                    return;
                }

                var tabTip = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                    @"microsoft shared\ink\TabTip.exe");
                if (File.Exists(tabTip))
                {
                    Process.Start(new ProcessStartInfo(tabTip) { UseShellExecute = true });
                }
                else
                {
                    Process.Start(new ProcessStartInfo(OskPath()) { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                Log.Error("Touch keyboard", ex);
                try
                {
                    Process.Start(new ProcessStartInfo(OskPath()) { UseShellExecute = true });
                }
                catch (Exception ex2)
                {
                    Log.Error("On-screen keyboard", ex2);
                    Toast.Warning(Loc.T("Keyboard.Failed"));
                }
            }
        }

        private static readonly Guid TipInvocationClsid = new Guid("4ce576fa-83dc-4f88-951c-9d0782b4e376");

        [ComImport, Guid("37c994e7-432b-4834-a2f7-dce1f13b834b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITipInvocation
        {
            void Toggle(IntPtr hwnd);
        }

        /// <summary>Returns true once a running TabTip accepted the toggle.</summary>
        private static bool ToggleTabTip()
        {
            // COM to a process that is not running launches it, so check first.
            if (Process.GetProcessesByName("TabTip").Length == 0)
            {
                return false;
            }

            // Where the CLSID is not registered, the caller starts a keyboard instead.
            var type = Type.GetTypeFromCLSID(TipInvocationClsid);
            if (type == null)
            {
                return false;
            }

            var invocation = (ITipInvocation)Activator.CreateInstance(type);
            try
            {
                invocation.Toggle(GetDesktopWindow());
            }
            finally
            {
                Marshal.ReleaseComObject(invocation);
            }
            return true;
        }

        /// <summary>Always the 64-bit On-Screen Keyboard. From a 32-bit process on a 64-bit OS,
        /// Sysnative reaches the real System32 folder instead of the redirected one.</summary>
        private static string OskPath()
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var folder = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32";
            return Path.Combine(windows, folder, "osk.exe");
        }
    }
}
