namespace BrasaDex.Helpers
{
    public static class Utils
    {
        /// <summary>
        /// Text of a report's SELECT_STRING for the filter summary. The matrix queries read
        /// SELECT_STRING as it is stored (plain field names), so it is shown as stored.
        /// </summary>
        public static string Decrypt(string text)
        {
            return text;
        }
    }
}
