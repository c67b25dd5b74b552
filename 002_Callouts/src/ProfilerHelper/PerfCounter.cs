/*
 * Measures time in microseconds since the Unix epoch. Start returns the current reading, and
 * Duration subtracts it from a new reading, returning 0 on any exception. Start must run first,
 * because it sets the shared base time.
 */
using System;

namespace ProfilerHelper
{
    class PerfCounter
    {
        static DateTime baseTime = DateTime.MinValue;

        public static long Start()
        {
            if (baseTime == DateTime.MinValue)
                baseTime = new DateTime(1970, 1, 1, 0, 0, 0);

            DateTime endTime = DateTime.UtcNow;
            // Ten ticks make one microsecond, so 2,500,000 ticks give 250,000.
            long rtime = (endTime - baseTime).Ticks / 10;
            return rtime;
        }

        public static long Duration(long stime)
        {
            long rtime;
            try
            {
                DateTime endTime = DateTime.UtcNow;
                long etime = (endTime - baseTime).Ticks / 10;
                long diff = etime - stime;
                rtime = diff;
            }
            catch (Exception)
            {
                rtime = 0;
            }
        
            return rtime;
        }
    }
}
