using System;

namespace BrasaDex.BusinessLogic
{
  /// <summary>
  /// The UNIX_TIME columns hold whole seconds since 1970-01-01 00:00:00 UTC.
  /// </summary>
  internal static class UnixTime
  {
    private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The time is taken as UTC whatever its Kind, as the event times are; fractions of a second
    /// are dropped, so 1970-01-01 00:01:30.9 gives 90.
    /// </summary>
    public static long FromDateTime(DateTime time)
    {
      return (long)(time - Epoch).TotalSeconds;
    }
  }
}
