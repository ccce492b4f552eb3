using System;

namespace GarraRia.Core
{
    /// <summary>
    /// The local wall-clock time every timestamp is taken from. The database stores local time,
    /// and the business day is reckoned in it. Tests replace <see cref="Source"/>.
    /// </summary>
    public static class Clock
    {
        public static Func<DateTime> Source { get; set; } = () => DateTime.Now;

        public static DateTime Now => Source();
    }
}
