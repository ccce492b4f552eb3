/*
 * Collects every key that the app and core sources look up by a literal string, plus the keys the
 * code builds from enums, constants, setup templates, device fields and tile definitions. The
 * first test lists any such key found neither in both themes, nor in both languages, nor in a
 * local dictionary. The second test compares the two language files key by key, including their
 * numbered placeholders. All paths derive from Root, which FindRoot resolves once when the class
 * is first used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using GarraRia.Core.Devices;
using GarraRia.Core.Models;
using GarraRia.Core.Payments;
using GarraRia.Core.Services;
using Xunit;

namespace GarraRia.Core.Tests
{
    /// <summary>
    /// The app finds every text, brush, style and icon by key at run time (Loc.T/F, FindResource,
    /// DynamicResource), so a key missing from the theme or language dictionaries only shows on screen.
    /// The dictionaries are read as XML from the repo.
    /// </summary>
    public class ResourceKeysTests
    {
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        /// <summary>
        /// If the solution file is not found here, the type initializer throws and every test in
        /// the class fails.
        /// </summary>
        private static readonly string Root = FindRoot();
        private static readonly string App = Path.Combine(Root, "001_TalmeRo");

        // A literal key passed whole (not the head of a concatenation) to a lookup.
        private static readonly Regex Lookup = new Regex(
            @"(?:Loc\.[TF]|BusinessException|FindResource|SetResourceReference\([^,()]+,)\(?\s*""([^""]+)""(?=\s*[,)])" +
            @"|\{(?:Dynamic|Static)Resource ([\w.]+)\}|""((?:Icon|Brush)\.\w+)""(?!\s*\+)");

        [Fact]
        public void EveryKeyTheProgramLooksUp_IsInBothThemesOrBothLanguages()
        {
            var light = Keys(Path.Combine(App, "Style", "Theme.Light.xaml"));
            var dark = Keys(Path.Combine(App, "Style", "Theme.Dark.xaml"));
            // A text key counts only if both languages have it.
            var texts = Keys(Path.Combine(App, "Lang", "en-US.xaml")).Intersect(Keys(Path.Combine(App, "Lang", "zh-CN.xaml"))).ToHashSet();
            // The two themes must define exactly the same keys.
            Assert.Empty(light.Except(dark).Concat(dark.Except(light)));
            // Keys of any other XAML outside the Lang folder count as local, less those the light
            // theme already has.
            var local = Files(App, "*.xaml").Where(f => !f.Contains(Path.DirectorySeparatorChar + "Lang" + Path.DirectorySeparatorChar))
                .SelectMany(Keys).Except(light).ToHashSet();

            // Only one of the three groups matches each time, so joining them gives the key found:
            // a literal given to Loc.T/F, BusinessException, FindResource or SetResourceReference;
            // a Dynamic or Static resource name; or a quoted Icon. or Brush. name not followed by
            // +.
            var used = Files(App, "*.cs").Concat(Files(App, "*.xaml")).Concat(Files(Path.Combine(Root, "002_GarraRiaCore", "src"), "*.cs"))
                .SelectMany(f => Lookup.Matches(File.ReadAllText(f)).Select(m => m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value))
                .ToList();
            // Keys built the way the callers build them.
            used.AddRange(Enum.GetNames(typeof(UserRole)).Select(n => "Users.Role." + n));
            used.AddRange(Enum.GetNames(typeof(DeviceStatus)).Select(n => "Devices.Status." + n));
            used.AddRange(Enum.GetNames(typeof(CardTerminalStatus)).Select(n => "CardTerminal." + n));
            used.AddRange(new[] { PaymentMethod.Cash, PaymentMethod.Card, PaymentMethod.Qr, PaymentMethod.Other, PaymentMethod.Split }.Select(m => "Payment." + m));
            used.AddRange(new[] { OrderStatus.Pending, OrderStatus.Confirmed, OrderStatus.Completed, OrderStatus.Cancelled }.Select(s => "Order.Status." + s));
            used.AddRange(SetupService.Templates().Select(t => "Setup.Type." + t.RestaurantType));
            used.AddRange(LinkKinds.All.Select(l => "DeviceField.link." + l));
            // Each public field of DeviceFields that names a standard field adds its label, hint
            // and option label keys; Standard returns null for other fields, which are skipped.
            foreach (var field in typeof(DeviceFields).GetFields().Select(f => DeviceFields.Standard((string)f.GetValue(null))).Where(f => f != null))
                used.AddRange(new[] { field.LabelKey, field.HintKey }.Concat((field.Options ?? new List<SettingOption>()).Select(o => o.LabelKey)).Where(k => k != null));
            // Single requires exactly one Tiles.cs under the app folder.
            var tiles = File.ReadAllText(Files(App, "Tiles.cs").Single());
            // Names in Tones map to a tile brush and its Fg brush; names in Choices become
            // PascalCase Icon keys, so tea-cup would give Icon.TeaCup.
            foreach (Match m in Regex.Matches(tiles, @"(Choices|Tones)\s*=\s*\{([^}]*)\}"))
                foreach (var name in Regex.Matches(m.Groups[2].Value, @"""([\w-]+)""").Select(n => n.Groups[1].Value))
                    used.AddRange(m.Groups[1].Value == "Tones" ? new[] { "Brush.Tile" + name, "Brush.Tile" + name + "Fg" }
                        : new[] { "Icon." + string.Concat(name.Split('-').Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1))) });

            // The keys left over are sorted so the failure lists them.
            Assert.Empty(used.Distinct().Where(k => !(light.Contains(k) && dark.Contains(k)) && !texts.Contains(k) && !local.Contains(k)).OrderBy(k => k));
        }

        [Fact]
        public void BothLanguages_HaveTheSameKeysAndPlaceholders()
        {
            var en = Strings(Path.Combine(App, "Lang", "en-US.xaml"));
            var zh = Strings(Path.Combine(App, "Lang", "zh-CN.xaml"));

            Assert.Equal(en.Keys.OrderBy(k => k), zh.Keys.OrderBy(k => k));
            Assert.All(en.Keys, k => Assert.Equal(Placeholders(en[k]), Placeholders(zh[k])));
        }

        /// <summary>
        /// Only the brace and index are matched, so {0:N2} and {0} compare as the same placeholder;
        /// repeats and order do not matter.
        /// </summary>
        private static IEnumerable<string> Placeholders(string text) => Regex.Matches(text, @"\{\d+").Select(m => m.Value).Distinct().OrderBy(p => p);

        /// <summary>
        /// Maps the top-level elements by x:Key; a duplicate key makes ToDictionary throw.
        /// </summary>
        private static Dictionary<string, string> Strings(string file)
            => XDocument.Load(file).Root.Elements().ToDictionary(e => (string)e.Attribute(X + "Key"), e => e.Value);

        /// <summary>The x:Keys of a dictionary and of the dictionaries it merges.</summary>
        private static HashSet<string> Keys(string file)
        {
            var doc = XDocument.Load(file);
            var keys = doc.Descendants().Select(e => (string)e.Attribute(X + "Key")).Where(k => k != null).ToHashSet();
            // Follows merged dictionaries whose Source holds component/, taking the text after it
            // as a path under the app folder; the 10 skips the length of component/.
            foreach (var source in doc.Descendants().Where(e => e.Name.LocalName == "ResourceDictionary").Select(e => (string)e.Attribute("Source")).Where(s => s != null && s.Contains("component/")))
                keys.UnionWith(Keys(Path.Combine(App, source.Substring(source.IndexOf("component/", StringComparison.Ordinal) + 10))));
            return keys;
        }

        /// <summary>
        /// Leaves out build output under any bin or obj folder, with either slash.
        /// </summary>
        private static IEnumerable<string> Files(string folder, string pattern)
            => Directory.EnumerateFiles(folder, pattern, SearchOption.AllDirectories)
                .Where(f => !Regex.IsMatch(f, @"[\\/](bin|obj)[\\/]"));

        /// <summary>The folder holding TalmeRo.slnx, above the test binaries or else above this source file.</summary>
        private static string FindRoot([CallerFilePath] string source = null)
        {
            // Walks up to the root from the test binaries' folder first, then from this source
            // file's folder.
            foreach (var start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(source) })
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                    if (File.Exists(Path.Combine(dir.FullName, "TalmeRo.slnx"))) return dir.FullName;
            throw new DirectoryNotFoundException("TalmeRo.slnx");
        }
    }
}
