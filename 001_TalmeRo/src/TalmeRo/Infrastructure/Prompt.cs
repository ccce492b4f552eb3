using System;
using GarraRia.Core.Services;
using GarraRia.Views.Dialogs;

namespace GarraRia.Infrastructure
{
    /// <summary>Modal questions. Used instead of the system MessageBox so they render at touch size
    /// in the operator's own language.</summary>
    public static class Prompt
    {
        public static bool Confirm(string message, string title = null, bool danger = false, string okText = null)
        {
            var dialog = new MessageDialog(title ?? Loc.T("Common.Confirm"), message,
                danger ? MessageDialog.Kind.Danger : MessageDialog.Kind.Question,
                okText ?? Loc.T("Common.Confirm"), Loc.T("Common.Cancel"));
            return dialog.ShowModal();
        }

        public static void Info(string message, string title = null)
        {
            new MessageDialog(title ?? Loc.T("Common.Info"), message, MessageDialog.Kind.Info, Loc.T("Common.Ok"), null).ShowModal();
        }

        public static void Error(string message, string title = null)
        {
            new MessageDialog(title ?? Loc.T("Common.Error"), message, MessageDialog.Kind.Danger, Loc.T("Common.Ok"), null).ShowModal();
        }

        /// <summary>Reports an exception; the localized cause goes to the screen, and unexpected
        /// exceptions also go to the log.</summary>
        public static void Error(Exception ex)
        {
            if (!(ex is BusinessException))
            {
                Log.Error("Unhandled", ex);
            }
            Error(Loc.Error(ex));
        }

        /// <summary>Runs the action and reports any failure; returns whether it succeeded.</summary>
        public static bool Try(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception ex)
            {
                Error(ex);
                return false;
            }
        }
    }
}
