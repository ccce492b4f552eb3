/*
 * Turns names and hex strings into frozen WPF drawing resources for menu tiles. IconNames maps
 * kebab-case names to Icon.* geometry resources and parses hex colors. ThemeColors adjusts tile
 * colors for the dark theme. CategoryTile combines these, choosing its colors from a rotating tone
 * by index unless the category carries its own color.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GarraRia.Core.Imaging;
using GarraRia.Core.Models;
using GarraRia.Infrastructure;

namespace GarraRia.ViewModels
{
    /// <summary>
    /// 아이콘 이름을 자원의 도형으로 바꾸고, HEX 문자열을 브러시로 읽는다.
    /// </summary>
    public static class IconNames
    {
        /// <summary>보기 목록으로 고르는 규격 이름.</summary>
        public static readonly string[] Choices =
        {
            "utensils", "utensils-crossed", "soup", "salad", "pizza", "croissant", "cake", "cookie",
            "coffee", "beer", "wine", "glass-water", "flame", "chef-hat", "apple", "shopping-bag",
            "book-open", "star", "sparkles", "zap",
        };

        /// <summary>규격 이름(kebab-case)을 자원의 아이콘 도형으로 바꾼다. 모르는 이름은 Icon.Utensils다.</summary>
        public static Geometry Resolve(string name)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                // Each '-' or '_' segment is capitalized and joined, so "glass-water" becomes
                // Icon.GlassWater; empty segments from doubled separators add nothing.
                var key = "Icon." + string.Concat((name.Trim().Split('-', '_')).Select(p => p.Length == 0 ? "" : char.ToUpperInvariant(p[0]) + p.Substring(1)));
                if (Application.Current.TryFindResource(key) is Geometry found) return found;
            }
            // Blank names and unknown keys end here; FindResource throws if this fallback resource
            // is missing.
            return (Geometry)Application.Current.FindResource("Icon.Utensils");
        }

        public static Brush ParseBrush(string hex, Brush fallback)
        {
            if (string.IsNullOrWhiteSpace(hex)) return fallback;
            try
            {
                // A missing '#' is prepended, so "FF8800" reads as "#FF8800"; any conversion
                // failure returns the fallback.
                var brush = (Brush)new BrushConverter().ConvertFromString(hex.StartsWith("#") ? hex : "#" + hex);
                brush.Freeze();
                return brush;
            }
            catch (Exception)
            {
                return fallback;
            }
        }
    }

    /// <summary>
    /// 테마에 맞춘 타일 색.
    /// </summary>
    public static class ThemeColors
    {
        /// <summary>글자타일의 바탕색. 어두운 테마에서는 밝게 한다.</summary>
        public static Brush Initials(string itemId)
        {
            var rgb = GarraRia.Core.Imaging.Initials.DarkColor(itemId);

            if (ThemeManager.IsDark)
                rgb = rgb.Select(c => (byte)(c + (255 - c) * 0.6)).ToArray();

            return Frozen(Color.FromRgb(rgb[0], rgb[1], rgb[2]));
        }

        public static Brush PaletteBackground(string hex)
        {
            // Unparseable or non-solid colors fall back to the Brush.Muted resource.
            var brush = IconNames.ParseBrush(hex, null) as SolidColorBrush;
            if (brush == null)
                return (Brush)Application.Current.FindResource("Brush.Muted");

            if (!ThemeManager.IsDark)
                return brush;

            var c = brush.Color;
            // Dark theme keeps 30% of each channel, so 200 becomes 60.
            return Frozen(Color.FromRgb((byte)(c.R * 0.3), (byte)(c.G * 0.3), (byte)(c.B * 0.3)));
        }

        private static Brush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }

    /// <summary>
    /// 카테고리 타일. 기본 팔레트의 색을 돌려 쓰되, 카테고리에 IconBackgroundColor가 있으면 그 색을 쓴다.
    /// </summary>
    public class CategoryTile
    {
        // Brush.Tile* 자원의 쌍이다 — 배경(Tone)과 글자(ToneFg).
        private static readonly string[] Tones = { "Amber", "Emerald", "Blue", "Indigo", "Rose" };

        public string Filter { get; private set; }

        /// <summary>
        /// The object initializer runs after the constructor. All leaves Filter null, meaning no
        /// filter, while Uncategorized overwrites it with "", keeping the two cases distinct.
        /// </summary>
        public static CategoryTile All() => new CategoryTile(null, 0) { Filter = null };
        public static CategoryTile Uncategorized(int index) => new CategoryTile(new Category { DefaultName = Loc.T("Menu.NoCategory"), IconName = "layout-grid" }, index) { Filter = "" };

        public CategoryTile(Category category, int index)
        {
            Filter = category?.Id;
            Id = category?.Id;
            Name = category?.DefaultName ?? Loc.T("Order.AllItems");
            Icon = category == null ? (Geometry)Application.Current.FindResource("Icon.LayoutGrid") : IconNames.Resolve(category.IconName);

            var colored = category != null && !string.IsNullOrWhiteSpace(category.IconBackgroundColor);
            // The index cycles through the five tones, so 7 picks Blue, giving Brush.TileBlue and
            // Brush.TileBlueFg.
            var tone = Tones[Math.Abs(index) % Tones.Length];

            Background = colored ? ThemeColors.PaletteBackground(category.IconBackgroundColor) : (Brush)Application.Current.FindResource("Brush.Tile" + tone);
            // A category's own color is paired with the secondary text brush instead of the tone's
            // foreground.
            Foreground = (Brush)Application.Current.FindResource(colored ? "Brush.TextSecondary" : "Brush.Tile" + tone + "Fg");
        }

        public string Id { get; }
        public string Name { get; }
        public Geometry Icon { get; }
        public Brush Background { get; }
        public Brush Foreground { get; }
    }
}
