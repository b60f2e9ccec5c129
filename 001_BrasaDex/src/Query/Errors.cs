namespace BrasaDex.Query
{
    /// <summary>
    /// Messages of the period checks of the matrix reports.
    /// </summary>
    public static class Errors
    {
        public const string PeriodInvalidSize = "Outer Period Must Be Greater Than Inner Period";
        public const string PeriodNotRecognized = "Unsupported Inner Period Type";
        public const string SecondsNotAllowedAsOuterPeriod = "Seconds are not supported as the outer period";
        public const string OuterPeriodFail = "Unsupported Outer Period Type";
    }
}
