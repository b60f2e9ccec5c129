namespace BrasaDex.BusinessLogic {

    /// <summary>
    /// Kinds of dashboard; the member name is what DASHBOARD.DASHBOARDTYP stores.
    /// </summary>
    public enum DashboardType {
        Calendars
    }
}
