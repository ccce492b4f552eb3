using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GarraRia.Infrastructure
{
    /// <summary>Stores the picture attached to a menu item and menu group.</summary>
    public static class ItemImages
    {
        /// <summary>Open-dialog filter for picture files.</summary>
        public const string Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp;*.gif|All files|*.*";

        /// <summary>Copies the picked image into the data folder as JPEG in two sizes (800 and 240
        /// pixels on the longest side) and returns the relative paths. Throws
        /// <see cref="InvalidOperationException"/> when the file is not an image.</summary>
        public static string[] Import(string sourceFile, string itemId)
        {
            Directory.CreateDirectory(AppHost.ImagesDirectory);

            // A timestamp per save, so a re-chosen picture gets a new path and no cached copy of
            // the old one is shown.
            var stamp = DateTime.Now.ToString("yyMMddHHmmss");
            var full = "images/" + itemId + "_" + stamp + ".jpg";
            var small = "images/" + itemId + "_" + stamp + "_s.jpg";

            Save(sourceFile, Path.Combine(AppHost.DataDirectory, full), 800);
            Save(sourceFile, Path.Combine(AppHost.DataDirectory, small), 240);
            return new[] { full, small };
        }

        private static void Save(string source, string target, int maxSide)
        {
            BitmapSource decoded;
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bitmap.UriSource = new Uri(source);
                bitmap.EndInit();
                decoded = bitmap;
            }
            catch (Exception ex) when (ex is NotSupportedException || ex is FileFormatException || ex is InvalidOperationException)
            {
                // Decoder failures surface as several exception types; report them all as one.
                throw new InvalidOperationException("Not an image file.", ex);
            }
            var scale = Math.Min(1, (double)maxSide / Math.Max(decoded.PixelWidth, decoded.PixelHeight));
            var resized = scale < 1
                ? new TransformedBitmap(decoded, new ScaleTransform(scale, scale))
                : decoded;

            // JPEG has no alpha channel; pad transparent pictures onto white rather than letting
            // the encoder render them as black.
            var drawing = new DrawingVisual();
            using (var context = drawing.RenderOpen())
            {
                context.DrawRectangle(Brushes.White, null, new Rect(0, 0, resized.PixelWidth, resized.PixelHeight));
                context.DrawImage(resized, new Rect(0, 0, resized.PixelWidth, resized.PixelHeight));
            }

            var rendered = new RenderTargetBitmap(resized.PixelWidth, resized.PixelHeight, 96, 96, PixelFormats.Pbgra32);
            rendered.Render(drawing);

            var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
            encoder.Frames.Add(BitmapFrame.Create(rendered));
            using (var output = File.Create(target))
            {
                encoder.Save(output);
            }
        }

        public static void Delete(params string[] relativePaths)
        {
            foreach (var path in relativePaths)
            {
                if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path))
                {
                    continue;
                }
                try
                {
                    File.Delete(Path.Combine(AppHost.DataDirectory, path));
                }
                catch (Exception)
                {
                    // A missing or locked image is cosmetic, never worth failing the operator's action.
                }
            }
        }
    }
}
