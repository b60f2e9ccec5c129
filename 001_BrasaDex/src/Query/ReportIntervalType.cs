namespace BrasaDex.Query
{
    /// <summary>
    /// Named report intervals the matrix queries check their period pair against; Manual is a
    /// range given by its start and end.
    /// </summary>
    public enum ReportIntervalType
    {
        Manual,
        ThisHour,
        LastHour,
        Past60Minutes,
        Today,
        Yesterday,
        Past24Hours,
        ThisWeek,
        LastWeek,
        ThisMonth,
        LastMonth
    }
}
