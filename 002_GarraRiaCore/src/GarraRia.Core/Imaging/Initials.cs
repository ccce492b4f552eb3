using System;
using System.Linq;

namespace GarraRia.Core.Imaging
{
    /// <summary>
    /// Name avatars: initials of a name and a dark background colour that keeps white text at a
    /// contrast ratio of 7:1 or better.
    /// </summary>
    public static class Initials
    {
        /// <summary>First letters of the first two words; a one-word name yields its first 2 characters,
        /// an empty name "?".</summary>
        public static string Of(string name)
        {
            var words = (name ?? "").Split(new char[0], StringSplitOptions.RemoveEmptyEntries)
                .Select(w => new string(w.Where(c => char.IsLetterOrDigit(c)).ToArray()))
                .Where(w => w.Length > 0).ToList();
            if (words.Count == 0) return "?";
            var s = words.Count >= 2
                ? new string(new[] { words[0][0], words[1][0] })
                : words[0].Substring(0, Math.Min(2, words[0].Length));
            return s.ToUpperInvariant();
        }

        /// <summary>A reproducible dark colour for <paramref name="seed"/>: an FNV-1a hash of the seed
        /// drives an HSL sampler, drawing until the colour reaches 7:1 contrast against white.</summary>
        public static byte[] DarkColor(string seed)
        {
            var rnd = new Random(StableHash(seed ?? ""));
            for (int attempt = 0;; attempt++)
            {
                var hue = rnd.NextDouble() * 360.0;
                var sat = 0.55 + rnd.NextDouble() * 0.35;
                var lig = 0.20 + rnd.NextDouble() * 0.15;
                var rgb = FromHsl(hue, sat, attempt > 20 ? 0.20 : lig);
                if (ContrastWithWhite(rgb) >= 7.0) return rgb;
            }
        }

        /// <summary>WCAG 2.x contrast against pure white.</summary>
        public static double ContrastWithWhite(byte[] rgb)
        {
            double Channel(byte c)
            {
                double v = c / 255.0;
                return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
            }
            var l = 0.2126 * Channel(rgb[0]) + 0.7152 * Channel(rgb[1]) + 0.0722 * Channel(rgb[2]);
            return 1.05 / (l + 0.05);
        }

        private static byte[] FromHsl(double h, double s, double l)
        {
            var c = (1.0 - Math.Abs(2.0 * l - 1.0)) * s;
            var x = c * (1.0 - Math.Abs((h / 60.0) % 2.0 - 1.0));
            var m = l - c / 2.0;
            double r, g, b;
            if (h < 60) { r = c; g = x; b = 0; }
            else if (h < 120) { r = x; g = c; b = 0; }
            else if (h < 180) { r = 0; g = c; b = x; }
            else if (h < 240) { r = 0; g = x; b = c; }
            else if (h < 300) { r = x; g = 0; b = c; }
            else { r = c; g = 0; b = x; }
            return new[] { (byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255) };
        }

        private static int StableHash(string s)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (var c in s) h = (h ^ c) * 16777619;
                return (int)h;
            }
        }
    }
}
