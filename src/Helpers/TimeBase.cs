using System.Diagnostics;
using System.Threading;

namespace bravelia.Helpers
{
    /// <summary>
    /// Process-wide time base: one high resolution stopwatch for frame stamps, cyclic work and
    /// DAQ timestamps.
    /// </summary>
    public static class TimeBase
    {
        private static readonly Stopwatch mWatch = Stopwatch.StartNew();
        private static long mDAQStartTicks;

        /// <summary>Stopwatch ticks since start (Stopwatch.Frequency per second).</summary>
        public static long ElapsedTicks => mWatch.ElapsedTicks;

        /// <summary>Seconds since the last resetDAQTime.</summary>
        public static double ElapsedDAQSeconds =>
            (mWatch.ElapsedTicks - Interlocked.Read(ref mDAQStartTicks)) / (double)Stopwatch.Frequency;

        /// <summary>The timestamp of the last completed DAQ record.</summary>
        public static double DAQLastTimestamp { get; set; }

        /// <summary>Seconds since the last resetDAQTime.</summary>
        public static double getDAQTime() => ElapsedDAQSeconds;

        /// <summary>Restarts the DAQ time at 0.</summary>
        public static void resetDAQTime()
        {
            Interlocked.Exchange(ref mDAQStartTicks, mWatch.ElapsedTicks);
            DAQLastTimestamp = 0;
        }

        /// <summary>Busy waits for us microseconds.</summary>
        public static void BlockForMicroSecs(int us)
        {
            long end = mWatch.ElapsedTicks + us * Stopwatch.Frequency / 1000000;
            while (mWatch.ElapsedTicks < end)
                Thread.SpinWait(10);
        }
    }
}
