/*
 * Validates, merges and localises the field lists that device profiles describe. Validate returns
 * a readable message for the first problem it finds, Merge builds a case-insensitive key-to-value
 * map from saved values over defaults, and Text chooses a label or hint for a culture. Keys are
 * matched ignoring case throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarraRia.Core
{
    /// <summary>Reading, checking and filling in lists of <see cref="SettingField"/>.</summary>
    public static class SettingFields
    {
        /// <summary>
        /// The check uses ordinal equality, so a null type or "Choice" is rejected.
        /// </summary>
        private static readonly string[] Types = { "text", "choice", "number", "bool", "secret" };

        /// <summary>"true" or "1", ignoring case.</summary>
        public static bool IsTrue(string value)
        {
            // Trimmed first: " TRUE " and "1" are true, while null, "yes" and "0" are false.
            string v = (value ?? "").Trim();
            return v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Null when the fields make a usable form; what is wrong otherwise.</summary>
        public static string Validate(List<SettingField> fields)
        {
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The first pass collects every key so that visibleWhen can name a field listed later;
            // it also rejects null fields, so the second pass can use f.Key safely.
            foreach (var f in fields ?? new List<SettingField>())
            {
                if (f == null || string.IsNullOrWhiteSpace(f.Key)) return "A field has no \"key\"";
                // Keys differing only in case, such as "Port" and "port", count as the same field.
                if (!keys.Add(f.Key)) return "Field " + f.Key + ": listed twice";
            }
            foreach (var f in fields ?? new List<SettingField>())
            {
                string at = "Field " + f.Key + ": ";
                if (!Types.Contains(f.Type)) return at + "unknown type \"" + f.Type + "\" (use " + string.Join(" / ", Types) + ")";
                if (f.Type == "choice")
                {
                    if (f.Options == null || f.Options.Count == 0) return at + "a choice needs \"options\"";
                    if (f.Default != null && !f.Options.Any(o => o != null && string.Equals(o.Value, f.Default, StringComparison.OrdinalIgnoreCase)))
                        return at + "default \"" + f.Default + "\" is not one of the options";
                }
                if (f.Min != null && f.Max != null && f.Min > f.Max) return at + "min is greater than max";
                if (f.VisibleWhen != null && (f.VisibleWhen.Key == null || !keys.Contains(f.VisibleWhen.Key)))
                    return at + "\"visibleWhen\" names an unknown field \"" + f.VisibleWhen.Key + "\"";
            }
            return null;
        }

        /// <summary>For each field, the saved value when there is one, else the field's default.</summary>
        public static Dictionary<string, string> Merge(IList<SettingField> fields, IDictionary<string, string> saved)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in fields ?? new List<SettingField>())
            {
                string value;
                // A blank saved value also falls back: saved " " with default "9100" gives "9100";
                // with no default the key is left out of the map entirely.
                if (saved == null || !saved.TryGetValue(f.Key, out value) || string.IsNullOrWhiteSpace(value)) value = f.Default;
                if (value != null) values[f.Key] = value;
            }
            return values;
        }

        /// <summary>
        /// The text for a culture: its own, else one of the same language, else en-US or the first one,
        /// else <paramref name="fallback"/>.
        /// </summary>
        public static string Text(Dictionary<string, string> texts, string culture, string fallback = null)
        {
            if (texts == null || texts.Count == 0) return fallback;
            var given = texts.Where(kv => !string.IsNullOrEmpty(kv.Value)).ToList();
            string language = Language(culture);
            // FirstOrDefault on pairs yields a default pair whose Value is null, which is why each
            // ?? moves on to the next rule; for example {"de-DE","en-US"} asked for "de-AT" finds
            // de-DE through the shared language "de".
            var found = given.FirstOrDefault(kv => string.Equals(kv.Key, culture, StringComparison.OrdinalIgnoreCase)).Value
                ?? given.FirstOrDefault(kv => language != null && string.Equals(Language(kv.Key), language, StringComparison.OrdinalIgnoreCase)).Value
                ?? given.FirstOrDefault(kv => string.Equals(kv.Key, "en-US", StringComparison.OrdinalIgnoreCase)).Value
                ?? given.Select(kv => kv.Value).FirstOrDefault();
            return found ?? fallback;
        }

        private static string Language(string culture)
        {
            if (string.IsNullOrWhiteSpace(culture)) return null;
            int dash = culture.IndexOf('-');
            // "pt-BR" gives "pt"; a leading dash or no dash returns the whole text as the
            // language.
            return dash > 0 ? culture.Substring(0, dash) : culture;
        }
    }
}
