namespace BrasaDex
{
    /// <summary>
    /// A widget placed on a dashboard.
    /// </summary>
    public class WIDGET
    {
        public long WIDGET_ID { get; set; }
        public long DASHBOARD_ID { get; set; }

        public virtual DASHBOARD DASHBOARD { get; set; }
    }
}
