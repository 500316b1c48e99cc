using System;
using System.Globalization;
using System.Web;

namespace Continua.Web.Utils
{
    /// <summary>
    /// The browser's offset from UTC, which the layout's script stores in the "timeZoneOffset"
    /// cookie as JavaScript's getTimezoneOffset() gives it (minutes, UTC minus local time).
    /// </summary>
    public class TimeZoneOffsetInfo
    {
        public TimeZoneOffsetInfo(int offsetMinutes)
        {
            OffsetMinutes = offsetMinutes;
        }

        public int OffsetMinutes { get; private set; }

        public DateTime ToClientTime(DateTime utc)
        {
            return utc.AddMinutes(-OffsetMinutes);
        }

        public static TimeZoneOffsetInfo FromRequest(HttpRequestBase request)
        {
            var cookie = request.Cookies["timeZoneOffset"];
            int minutes;
            return new TimeZoneOffsetInfo(cookie != null && Int32.TryParse(cookie.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes) ? minutes : 0);
        }
    }
}
