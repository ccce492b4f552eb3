using System.Globalization;
using System.Linq;

namespace GarraRia.Core
{
    /// <summary>Lines of the CSV exports (RFC 4180).</summary>
    public static class Csv
    {
        /// <summary>One comma-separated line; a cell holding a comma, a quote or a line break is quoted,
        /// and null is written as an empty cell.</summary>
        public static string Join(params string[] cells)
        {
            return string.Join(",", cells.Select(Cell));
        }

        /// <summary>An amount as spreadsheets read it everywhere: invariant, two decimals.</summary>
        public static string Num(decimal value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static string Cell(string value)
        {
            if (value == null) return "";
            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
