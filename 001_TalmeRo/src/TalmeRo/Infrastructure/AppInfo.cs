using System;
using System.Reflection;

namespace GarraRia.Infrastructure
{
    /// <summary>The standard product facts read next to the version.</summary>
    public static class AppInfo
    {
        public const string Company = "DranoZa Technologies Inc.";
        public const string Website = "https://www.vendor.example/";
        public const string ProductName = "TalmeRo";

        /// <summary>Where new versions are published.</summary>
        public const string UpdateBaseUrl = "https://download.vendor.example/";

        /// <summary>The update manifest name.</summary>
        public const string UpdateFile = "talmero.json";

        /// <summary>The version of this build: three parts when a build number is set, otherwise two.</summary>
        public static string Version
        {
            get
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                // A build number of 0 or less gives two parts, for example 1.4. A build number of
                // 2 gives 1.4.2. The revision is never shown.
                return v.Build > 0 ? v.ToString(3) : v.ToString(2);
            }
        }

        /// <summary>Where the installer of a given version can be downloaded</summary>
        public static string InstallerUrl(string version) =>
            UpdateBaseUrl + "TalmeRo-" + version + "-Setup.exe";

        /// <summary>The copyright line with the year taken from the running date.</summary>
        public static string Copyright => $"© {DateTime.Now.Year} {Company} All rights reserved.";
    }
}
