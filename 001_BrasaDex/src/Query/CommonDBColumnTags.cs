namespace BrasaDex.Query
{
    /// <summary>
    /// Row keys of the agent summary matrix: the name column and the prefix of the numbered
    /// value columns.
    /// </summary>
    public static class CommonDBColumnTags
    {
        public const string name = "name";
        public const string columnPrefix = "col";
    }
}
