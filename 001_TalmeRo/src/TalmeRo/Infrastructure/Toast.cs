/*
 * Sends a short message to the first open MainWindow, which displays it; the three helpers only
 * fix the kind.
 */
using System.Linq;
using System.Windows;
using GarraRia.Views;

namespace GarraRia.Infrastructure
{
    /// <summary>Brief status messages that fade away on their own.</summary>
    public static class Toast
    {
        public static void Show(string message, ToastKind kind = ToastKind.Success)
        {
            // When no main window is open, the message is dropped without any error.
            Application.Current.Windows.OfType<MainWindow>().FirstOrDefault()?.ShowToast(message, kind);
        }

        public static void Success(string message) { Show(message, ToastKind.Success); }
        public static void Warning(string message) { Show(message, ToastKind.Warning); }
        public static void Error(string message) { Show(message, ToastKind.Error); }
    }
}
