/*
 * Converts decimals to and from text in the invariant culture, so the dot is the decimal separator
 * whatever the machine's locale is.
 */
using System;
using System.Globalization;

namespace GarraRia.Core.Native
{
    /// <summary>Decimal text that round-trips (no exponent notation, dot separator, sender's precision).</summary>
    internal static class Dec
    {
        public static string S(decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static decimal D(string text)
        {
            // Null or empty text reads as zero. Other text may carry signs, exponents, spaces at
            // either end and comma group separators, so "1,234.5" gives 1234.5.
            return string.IsNullOrEmpty(text)
                ? 0m
                : decimal.Parse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, CultureInfo.InvariantCulture);
        }
    }
}
