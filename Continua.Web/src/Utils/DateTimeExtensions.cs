using System;

namespace Continua.Web.Utils
{
    public static class DateTimeExtensions
    {
        public static DateTime? ToClientTime(this DateTime? utc, TimeZoneOffsetInfo timeZone)
        {
            return utc.HasValue ? timeZone.ToClientTime(utc.Value) : (DateTime?)null;
        }

        /// <summary>
        /// How long ago a UTC time was, in its largest unit: "3 hours", or "3 hours ago" with
        /// addAgo; "Never" when there is no time.
        /// </summary>
        public static string ToHumanizedSummary(this DateTime? utc, TimeZoneOffsetInfo timeZone, bool addAgo = false)
        {
            if (!utc.HasValue)
                return "Never";
            var span = DateTime.UtcNow - utc.Value;
            string text;
            if (span.TotalDays >= 1)
                text = Plural((int)span.TotalDays, "day");
            else if (span.TotalHours >= 1)
                text = Plural((int)span.TotalHours, "hour");
            else if (span.TotalMinutes >= 1)
                text = Plural((int)span.TotalMinutes, "minute");
            else
                text = Plural(Math.Max(0, (int)span.TotalSeconds), "second");
            return addAgo ? text + " ago" : text;
        }

        private static string Plural(int count, string unit)
        {
            return count + " " + unit + (count == 1 ? "" : "s");
        }
    }
}
