using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace GarraRia.Infrastructure
{
    /// <summary>Turns the image path from the database (absolute, or relative to the data directory) into an image.
    ///
    /// The image is decoded to the width given as parameter (240 by default) and cached.</summary>
    public class ImagePathConverter : IValueConverter
    {
        private const int MaxCached = 600;
        private static readonly Dictionary<string, BitmapImage> Cache = new Dictionary<string, BitmapImage>();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is string path) || string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                if (!Path.IsPathRooted(path)) path = Path.Combine(AppHost.DataDirectory, path);
                if (!File.Exists(path)) return null;

                // The cache key includes the write time and size, so a changed file is loaded again.
                var info = new FileInfo(path);
                var decodedWidth = parameter is string p && int.TryParse(p, out var width) ? width : 240;
                var key = path + "|" + decodedWidth + "|" + info.LastWriteTimeUtc.Ticks + "|" + info.Length;
                lock (Cache)
                {
                    if (Cache.TryGetValue(key, out var cached)) return cached;
                }
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bitmap.DecodePixelWidth = decodedWidth;   // height follows proportionally.
                bitmap.UriSource = new Uri(path);
                bitmap.EndInit();
                bitmap.Freeze();
                lock (Cache)
                {
                    if (Cache.Count >= MaxCached) Cache.Clear();  // a hard limit, not a lasting memory leak.
                    Cache[key] = bitmap;
                }
                return bitmap;
            }
            catch (Exception) { return null; }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
