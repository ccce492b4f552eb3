using System.Globalization;
using GarraRia.Core.Pricing;

namespace GarraRia.Infrastructure
{
    /// <summary>Parses numbers typed into the touch keypads. Uses the culture of the operator's
    /// language first, so the decimal separator matches what the screens show.</summary>
    public static class Parse
    {
        private const NumberStyles LocalStyle =
            NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;

        public static bool TryDecimal(string text, out decimal value)
        {
            text = (text ?? "").Trim();
            if (decimal.TryParse(text, LocalStyle, Loc.Culture, out value))
            {
                return true;
            }
            // The operator's own language first; the invariant format only when that failed.
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }

        public static bool TryMoney(string text, out decimal value)
        {
            var ok = TryDecimal(text, out value);
            value = Money.Round(value);
            return ok;
        }

        public static decimal DecimalOrZero(string text)
        {
            return TryDecimal(text, out var value) ? value : 0m;
        }

        /// <summary>A number without thousands separators, in the operator's own decimal
        /// separator, with up to <paramref name="decimals"/> decimals.</summary>
        public static string Format(decimal value, int decimals = 2)
        {
            return value.ToString(decimals == 0 ? "0" : "0." + new string('#', decimals), Loc.Culture);
        }

        public static string FormatMoney(decimal value)
        {
            return value.ToString("0.00", Loc.Culture);
        }
    }
}
