using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Continua.Web.Utils
{
    public static class DatePickerUtils
    {
        /// <summary>
        /// Rewrites the UTC times in a text (ISO 8601 with a "Z", as the server writes them) as the
        /// browser's local date and time.
        /// </summary>
        public static string FormatStringWithDate(TimeZoneOffsetInfo timeZone, string text)
        {
            if (String.IsNullOrEmpty(text))
                return text;
            return Regex.Replace(text, @"\d{4}-\d{2}-\d{2}T\d{2}:\d{2}(:\d{2})?Z", m =>
            {
                var utc = DateTime.Parse(m.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                var local = timeZone.ToClientTime(utc);
                return local.ToShortDateString() + " " + local.ToShortTimeString();
            });
        }
    }
}
