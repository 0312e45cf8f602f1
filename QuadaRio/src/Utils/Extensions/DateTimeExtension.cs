using System;
using System.Globalization;
using QuadaRio.Resources;

namespace QuadaRio.Utils.Extensions
{
    public static class DateTimeExtension
    {
        static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The UTC time in ISO form, e.g. "2024-03-01T12:00:00Z", as the cloud's queries take it.
        /// </summary>
        public static string ToUTCString(this DateTime dt) =>
            dt.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        public static string ToInvariantString(this DateTime dt) =>
            dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        /// <summary>
        /// Milliseconds since the Unix epoch to local time.
        /// </summary>
        public static DateTime FromUnixMs(this double unixMs) => UnixEpoch.AddMilliseconds(unixMs).ToLocalTime();

        public static double ToUnixMs(this DateTime dt) => (dt.ToUniversalTime() - UnixEpoch).TotalMilliseconds;

        /// <summary>
        /// Today or yesterday by name, other days as a short date, then the time; verbose adds the
        /// seconds.
        /// </summary>
        public static string ToHumanDisplayString(this DateTime dt, bool verbose = false)
        {
            string day = dt.Date == DateTime.Today ? I18n.Today
                : dt.Date == DateTime.Today.AddDays(-1) ? I18n.Yesterday
                : dt.ToString("d", CultureInfo.CurrentCulture);
            return $"{day} {dt.ToString(verbose ? "T" : "t", CultureInfo.CurrentCulture)}";
        }

        /// <summary>
        /// A duration in its largest whole unit, e.g. "5 min" or "3 days"; empty when under a
        /// minute or negative.
        /// </summary>
        public static string ToHumanDisplayString(this TimeSpan span)
        {
            if (span.TotalMinutes < 1)
                return "";
            if (span.TotalHours < 1)
                return string.Format(I18n.TimeFormatMinutes, (int)span.TotalMinutes);
            if (span.TotalDays < 1)
                return string.Format(I18n.TimeFormatHours, (int)span.TotalHours);
            return $"{(int)span.TotalDays} {I18n.days}";
        }
    }
}
