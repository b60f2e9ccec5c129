using System;
using System.Linq;
using BrasaDex;
using BrasaDex.DataAccess;

namespace MelbeRa
{
    /// <summary>
    /// Time zone of a report user (the zone of the server the user belongs to, from LOCAL_TIME)
    /// and the conversions the reports make between that zone and UTC. Values of kind Utc are
    /// UTC; any other kind is taken as the user's local wall-clock time.
    /// </summary>
    public static class TimeZoneHelper
    {
        /// <summary>
        /// LOCAL_TIME row used for a user that has no server, as elsewhere in the code.
        /// </summary>
        private const long DefaultLocalTimeId = 1;

        /// <summary>
        /// The system time zone id (LOCAL_TIME.WINDOWS_ID) of the user's server.
        /// </summary>
        public static string UserTimeZone(long userId)
        {
            return UserLocalTime(userId).WINDOWS_ID;
        }

        /// <summary>
        /// The IANA name (LOCAL_TIME.IANA_KENDO) of the user's server zone.
        /// </summary>
        public static string UserIANATimeZone(long userId)
        {
            return UserLocalTime(userId).IANA_KENDO;
        }

        public static TimeZoneInfo FensatixServerTZ(long userId)
        {
            return TimeZoneInfo.FindSystemTimeZoneById(UnitTestAware.UserTimeZone(userId));
        }

        public static DateTime ToUTC(this DateTime dt, long userId)
        {
            return ToUTC(dt, FensatixServerTZ(userId));
        }

        public static DateTime ToUTC(DateTime dt, TimeZoneInfo tzi)
        {
            if (dt.Kind == DateTimeKind.Utc)
            {
                return dt;
            }

            DateTime local = DateTime.SpecifyKind(dt, DateTimeKind.Unspecified);
            // A wall-clock time skipped by a daylight-saving change is taken as the same time
            // after the change.
            if (tzi.IsInvalidTime(local))
            {
                local = local.AddHours(1);
            }
            return TimeZoneInfo.ConvertTimeToUtc(local, tzi);
        }

        public static DateTime ToUserLocal(this DateTime dt, TimeZoneInfo tzi)
        {
            DateTime local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(dt, DateTimeKind.Utc), tzi);
            return DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        }

        /// <summary>
        /// Adds the seconds on the user's wall clock, so a day added across a daylight-saving
        /// change keeps the local time of day. The result has the kind of dt.
        /// </summary>
        public static DateTime AddPeriodToTime(DateTime dt, TimeZoneInfo tzi, double seconds)
        {
            if (dt.Kind != DateTimeKind.Utc)
            {
                return dt.AddSeconds(seconds);
            }
            return ToUTC(ToUserLocal(dt, tzi).AddSeconds(seconds), tzi);
        }

        private static LOCAL_TIME UserLocalTime(long userId)
        {
            using (FBEntities db = UnitTestAware.FBEntities())
            {
                LOCAL_TIME localTime = (from u in db.FENSATIX_USER
                                        join s in db.FENSATIX_SERVER on u.FENSATIX_SERVER_ID equals (long?)s.FENSATIX_SERVER_ID
                                        join t in db.LOCAL_TIME on s.LOCAL_TIME_ID equals t.LOCAL_TIME_ID
                                        where u.FENSATIX_USER_ID == userId
                                        select t).FirstOrDefault();
                return localTime ?? db.LOCAL_TIME.Find(DefaultLocalTimeId);
            }
        }
    }
}
