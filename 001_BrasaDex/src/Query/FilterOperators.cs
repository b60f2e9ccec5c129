namespace BrasaDex.Query
{
    /// <summary>
    /// Operators of REPORT.OPERATOR_STRING that Firebird has no plain form for.
    /// </summary>
    public static class FilterOperators
    {
        public const string Like = "LIKE";
        public const string NotLike = "NOT LIKE";
    }
}
