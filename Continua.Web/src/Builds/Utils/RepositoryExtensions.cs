using System;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Web.Utils;

namespace Continua.Web.Builds.Utils
{
    public static class RepositoryExtensions
    {
        /// <summary>
        /// Shifts the repository's disabled times from UTC to the browser's time of day, in place.
        /// </summary>
        public static void DisabledTimesToClientTime(this RepositoryDTO repository, TimeZoneOffsetInfo timeZone)
        {
            Shift(repository, -timeZone.OffsetMinutes);
        }

        /// <summary>
        /// Shifts the repository's disabled times from the browser's time of day to UTC, in place.
        /// </summary>
        public static void DisabledTimesToUTCTime(this RepositoryDTO repository, TimeZoneOffsetInfo timeZone)
        {
            Shift(repository, timeZone.OffsetMinutes);
        }

        private static void Shift(RepositoryDTO repository, int minutes)
        {
            if (repository == null || repository.DisabledTimes == null)
                return;
            var day = TimeSpan.FromDays(1);
            foreach (var time in repository.DisabledTimes)
            {
                time.Start = TimeSpan.FromTicks(((time.Start + TimeSpan.FromMinutes(minutes)).Ticks % day.Ticks + day.Ticks) % day.Ticks);
                time.End = TimeSpan.FromTicks(((time.End + TimeSpan.FromMinutes(minutes)).Ticks % day.Ticks + day.Ticks) % day.Ticks);
            }
        }
    }
}
