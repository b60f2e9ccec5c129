namespace BrasaDex.Query
{
    /// <summary>
    /// The grouping periods TimePeriod accepts, one per label of its constructor.
    /// </summary>
    public enum TimePeriodType
    {
        Sec1,
        Min1,
        Min15,
        Min30,
        Hour,
        Day,
        Week,
        DayOfWeek,
        DayOfWeek2,
        Month
    }
}
