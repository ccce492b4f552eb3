using System;

namespace GarraRia.Core.Services
{
    public static class StringExtensions
    {
        /// <summary>Null, empty or only whitespace.</summary>
        public static bool IsBlank(this string s) => string.IsNullOrWhiteSpace(s);

        /// <summary>Null when blank, otherwise the string as it is (not trimmed).</summary>
        public static string NullIfBlank(this string s) => string.IsNullOrWhiteSpace(s) ? null : s;

        /// <summary>The trimmed text as a "contains" pattern for <c>LIKE @q ESCAPE '!'</c>.</summary>
        public static string ToLikePattern(this string s)
            => "%" + (s ?? "").Trim().Replace("!", "!!").Replace("%", "!%").Replace("_", "!_") + "%";

        public static bool ContainsIgnoreCase(this string s, string part)
            => s != null && s.IndexOf(part ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
