using System;

namespace Cyvira.Core.Util
{
    public static class TimeUtil
    {
        /// <summary>
        /// Read back by PostgreSQL, MySQL and SQL Server (style 126), which takes at most three
        /// fractional digits.
        /// </summary>
        public const string ISODateTimeFormat = "yyyy-MM-ddTHH:mm:ss.fff";

        /// <summary>
        /// Letters, digits and underscore only, so it fits file and table names.
        /// </summary>
        public const string PlainDateTimeFormat = "yyyyMMdd_HHmmss";

        public static TimeSpan Milliseconds(this int source) => TimeSpan.FromMilliseconds(source);
        public static TimeSpan Milliseconds(this long source) => TimeSpan.FromMilliseconds(source);

        public static TimeSpan AddDays(this TimeSpan source, double days) => source + TimeSpan.FromDays(days);
        public static TimeSpan AddHours(this TimeSpan source, double hours) => source + TimeSpan.FromHours(hours);
        public static TimeSpan AddMinutes(this TimeSpan source, double minutes) => source + TimeSpan.FromMinutes(minutes);
        public static TimeSpan AddSeconds(this TimeSpan source, double seconds) => source + TimeSpan.FromSeconds(seconds);
        public static TimeSpan AddMilliseconds(this TimeSpan source, double milliseconds) => source + TimeSpan.FromMilliseconds(milliseconds);

        /// <summary>
        /// The seconds component with its fraction (days, hours and minutes left out), e.g. 1:02:03.5
        /// gives 3.5.
        /// </summary>
        public static double FractionalSeconds(this TimeSpan source) =>
            source.Seconds + (double)(source.Ticks % TimeSpan.TicksPerSecond) / TimeSpan.TicksPerSecond;
    }
}
