using System;
using GarraRia.Core.Services;

namespace GarraRia.Infrastructure
{
    /// <summary>The Sales page's period picker. Ranges are half-open <c>from</c>/<c>to</c> day
    /// ranges, shifted by the restaurant's day-start hour so that sales after midnight still count
    /// toward the previous trading day.</summary>
    public static class Periods
    {
        /// <summary>The first day of the week containing <paramref name="day"/>, as the operator's
        /// language culture defines it.</summary>
        public static DateTime WeekStart(DateTime day)
        {
            // Adding 7 keeps the left side non-negative before the %. For example, with Monday as
            // the first day, Sunday gives (0 - 1 + 7) % 7 = 6, so the week starts 6 days earlier.
            int offset = ((int)day.DayOfWeek - (int)Loc.Culture.DateTimeFormat.FirstDayOfWeek + 7) % 7;
            return day.Date.AddDays(-offset);
        }

        public static void Resolve(string period, DateTime customFrom, DateTime customTo,
            out DateTime? from, out DateTime? to)
        {
            ResolveDays(period, customFrom, customTo, out from, out to);

            // With no store, the shift is 0 and ranges use plain midnight boundaries.
            var shift = AppHost.Store?.DayStartHour ?? 0;
            if (shift == 0)
            {
                return;
            }
            // Null ends stay unbounded. For example, with shift 4, 3 May becomes 3 May 04:00 up to
            // 4 May 04:00.
            if (from.HasValue) from = from.Value.AddHours(shift);
            if (to.HasValue) to = to.Value.AddHours(shift);
        }

        /// <summary>Today as a cashier means it: before the restaurant's day start it is still
        /// yesterday's trading day.</summary>
        public static DateTime BusinessToday =>
            AppHost.Store?.BusinessDay(DateTime.Now) ?? DateTime.Today;

        private static void ResolveDays(string period, DateTime customFrom, DateTime customTo,
            out DateTime? from, out DateTime? to)
        {
            var today = BusinessToday;
            var monthStart = new DateTime(today.Year, today.Month, 1);

            // `to` is exclusive, so the start of tomorrow includes all of today. Cases that end
            // earlier override it.
            to = today.AddDays(1);
            switch (period)
            {
                case "yesterday":
                    from = today.AddDays(-1);
                    to = today;
                    break;
                case "week":
                    from = WeekStart(today);
                    break;
                case "month":
                    from = monthStart;
                    break;
                case "lastMonth":
                    from = monthStart.AddMonths(-1);
                    to = monthStart;
                    break;
                case "year":
                    from = new DateTime(today.Year, 1, 1);
                    break;
                case "last7":
                    // The range is 6 earlier days plus today, which makes 7 days.
                    from = today.AddDays(-6);
                    break;
                case "last30":
                    from = today.AddDays(-29);
                    break;
                case "custom":
                    var start = customFrom.Date;
                    var end = customTo.Date;
                    // a reversed range still works
                    from = start <= end ? start : end;
                    // One day is added to make the later day inclusive. For example, 9 May to 3
                    // May gives 3 May up to 10 May.
                    to = (start <= end ? end : start).AddDays(1);
                    break;
                case "all":
                    from = null;
                    to = null;
                    break;
                default:
                    // Any unrecognised period covers today only.
                    from = today;
                    break;
            }
        }

        /// <summary>A human label for the range line, e.g. "3 May 2023" or "3 May – 9 May 2023".</summary>
        public static string Describe(DateTime from, DateTime to)
        {
            // `to` is exclusive, so a one-day range has `to` exactly one day after `from`.
            if (from == to.AddDays(-1))
            {
                return from.ToString("D", Loc.Culture);
            }
            return from.ToString("d", Loc.Culture) + " – " + to.AddDays(-1).ToString("d", Loc.Culture);
        }
    }
}
