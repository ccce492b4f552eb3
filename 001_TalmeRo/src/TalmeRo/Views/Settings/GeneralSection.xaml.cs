/*
 * Fills the general settings page with the language choices, the current theme, the terminal name
 * and the auto-lock durations, then writes edits back to AppHost.Device.Current and saves them.
 * The handlers return early until the constructor sets _ready, so values set while filling the
 * controls are not saved back. A language change also reloads the main window's pages once the
 * current event has finished.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Settings
{
    public partial class GeneralSection
    {
        /// <summary>
        /// Stays false for the whole constructor. The theme and auto-lock handlers can fire when
        /// the constructor sets IsChecked and SelectedValue, and this flag stops them from saving.
        /// </summary>
        private readonly bool _ready;

        public GeneralSection()
        {
            InitializeComponent();

            foreach (var language in Loc.Languages)
            {
                var radio = new RadioButton
                {
                    Style = (Style)FindResource("Segment"), GroupName = "Lang",
                    Content = language.Name, Tag = language.Code,
                    Margin = new Thickness(0, 0, 8, 8), IsChecked = language.Code == Loc.CurrentCode
                };
                radio.Checked += OnLanguage;
                LanguagePanel.Children.Add(radio);
            }

            (ThemeManager.IsDark ? DarkOption : LightOption).IsChecked = true;

            TerminalBox.Text = AppHost.Device.Current.TerminalName;

            var values = new List<int> { 0, 2, 5, 10, 15, 30 };
            int current = AppHost.Device.Current.AutoLockMinutes;
            // A stored value outside the presets, e.g. 7, is added and the list sorted to 0, 2, 5,
            // 7, 10, 15, 30 so the box can still select it. The value 0 gets the never label.
            if (!values.Contains(current)) { values.Add(current); values.Sort(); }
            AutoLockBox.ItemsSource = values.ConvertAll(m => new KeyValuePair<int, string>(
                m, m == 0 ? Loc.T("General.AutoLockNever") : Loc.F("General.AutoLockMinutes", m)));
            AutoLockBox.SelectedValue = current;

            _ready = true;
        }

        private void OnSaveTerminal(object sender, RoutedEventArgs e)
        {
            // A blank or whitespace-only name falls back to the machine name.
            AppHost.Device.Current.TerminalName = string.IsNullOrWhiteSpace(TerminalBox.Text)
                ? Environment.MachineName : TerminalBox.Text.Trim();

            if (Prompt.Try(() => AppHost.Device.Save()))
                Toast.Success(Loc.T("Common.SavedOk"));
        }

        private void OnAutoLock(object sender, SelectionChangedEventArgs e)
        {
            if (!_ready || !(AutoLockBox.SelectedValue is int minutes)) return;

            AppHost.Device.Current.AutoLockMinutes = minutes;
            if (Prompt.Try(() => AppHost.Device.Save()))
                Toast.Success(Loc.T("Common.SavedOk"));
        }

        private void OnLanguage(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;

            string code = (string)((RadioButton)sender).Tag;
            Loc.SetLanguage(code);

            AppHost.Device.Current.Language = code;
            AppHost.Device.Save();

            // This is queued on the dispatcher, so the pages reload only after this Checked
            // handler returns.
            Dispatcher.BeginInvoke(new Action(() => MainWindow.Current?.ReloadPages()));
        }

        private void OnTheme(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;

            string wanted = (string)((RadioButton)sender).Tag;
            // Toggle takes no target theme, so it is called only when the chosen Tag differs from
            // ThemeManager.Current.
            if (wanted != ThemeManager.Current) ThemeManager.Toggle();
        }
    }
}
