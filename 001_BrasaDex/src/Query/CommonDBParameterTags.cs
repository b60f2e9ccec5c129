namespace BrasaDex.Query
{
    /// <summary>
    /// Names of the time-range parameters of the agent summary matrix query.
    /// </summary>
    public static class CommonDBParameterTags
    {
        public const string startTime = "startTime";
        public const string endTime = "endTime";
    }
}
