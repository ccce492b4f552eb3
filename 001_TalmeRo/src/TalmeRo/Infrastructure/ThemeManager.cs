using System;
using System.Windows;

namespace GarraRia.Infrastructure
{
    /// <summary>Switches between the light and dark palettes by reloading the token resource
    /// dictionary. Every control binds to tokens, so no per-control work is needed.</summary>
    public static class ThemeManager
    {
        private static ResourceDictionary _current;

        public static string Current { get; private set; } = "light";
        public static bool IsDark => Current == "dark";

        public static event Action Changed;

        public static void Apply(string theme)
        {
            theme = theme == "dark" ? "dark" : "light";
            var dictionary = new ResourceDictionary
            {
                Source = new Uri(theme == "dark"
                    ? "/TalmeRo;component/Style/Theme.Dark.xaml"
                    : "/TalmeRo;component/Style/Theme.Light.xaml", UriKind.Relative)
            };

            // Inserted at the front so dictionaries merged later still override anything they
            // also define.
            var merged = Application.Current.Resources.MergedDictionaries;
            if (_current != null)
            {
                merged.Remove(_current);
            }
            merged.Insert(0, dictionary);
            _current = dictionary;
            Current = theme;
            Changed?.Invoke();
        }

        public static void Toggle()
        {
            Apply(IsDark ? "light" : "dark");
            // The choice is remembered in this device's settings.
            var device = AppHost.Device;
            device.Current.Theme = Current;
            device.Save(null);
        }
    }
}
