using System;

namespace CyleNia.ServerConnection
{
    /// <summary>
    /// The server sends times as time_t: whole seconds since 1970 in GMT.
    /// </summary>
    public static class ConvertTime
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// 0 means the server sent no time, and gives null.
        /// </summary>
        public static DateTime? FromTimeT(long timeT)
        {
            if (0 == timeT)
                return null;
            return Epoch.AddSeconds(timeT);
        }

        public static long ToTimeT(DateTime time)
        {
            return (time.Ticks - Epoch.Ticks) / TimeSpan.TicksPerSecond;
        }
    }
}
