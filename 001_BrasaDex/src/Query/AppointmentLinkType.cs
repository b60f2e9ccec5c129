namespace BrasaDex.Query
{
    /// <summary>
    /// What a call state refers to (CALL_STATE.CALL_STATE_TYPE_REF).
    /// </summary>
    public enum AppointmentLinkType
    {
        QUEUED = 1
    }
}
