using System;
using System.Runtime.InteropServices;

namespace GarraRia.Infrastructure
{
    /// <summary>When the operator last touched any input, across every application.</summary>
    public static class IdleTime
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct LastInputInfo
        {
            public uint Size;
            public uint Time; // tick count of the last input, same clock as Environment.TickCount
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LastInputInfo info);

        public static TimeSpan Current
        {
            get
            {
                var info = new LastInputInfo { Size = (uint)Marshal.SizeOf(typeof(LastInputInfo)) };
                if (!GetLastInputInfo(ref info))
                {
                    return TimeSpan.Zero;
                }

                // Both values are 32-bit tick counters that wrap every ~49.7 days; the modular
                // subtraction stays correct across the wrap.
                unchecked
                {
                    var elapsed = (uint)Environment.TickCount - info.Time;
                    return TimeSpan.FromMilliseconds(elapsed);
                }
            }
        }
    }
}
