namespace Y
{
    /// <summary>
    /// Operators as stored in REPORT.OPERATOR_STRING for the filters the call detail view adds.
    /// </summary>
    internal class ReportOperators
    {
        public const string EQUAL = "=";
        public const string IS_NOT_NULL = "IS NOT NULL";
    }
}
