namespace BrasaDex.Helpers
{
    public static class StringExtensions
    {
        /// <summary>
        /// Display name of a grouping, as Model.TimeSpan names its columns.
        /// </summary>
        public static string GetColumnNames(this string col)
        {
            return Model.TimeSpan.GetColumnNames(col);
        }
    }
}
