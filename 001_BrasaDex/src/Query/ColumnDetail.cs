namespace BrasaDex.Query
{
    /// <summary>
    /// One grid column of a report: the row key it shows, its header, its format and Kendo
    /// template, its width in pixels and whether it is sent but not shown.
    /// </summary>
    public class ColumnDetail
    {
        public string field { get; set; }
        public string title { get; set; }
        public string format { get; set; }
        public string template { get; set; }
        public int width { get; set; }
        public bool hidden { get; set; }
    }
}
