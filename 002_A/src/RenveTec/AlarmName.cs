namespace RenveTec
{
    /// <summary>
    /// ALARM.FIELD_NAME texts the call monitor acts on by name.
    /// </summary>
    static class AlarmName
    {
        /// <summary>
        /// The server alarm whose IS_ACTIVE switches the system-wide connection alarm.
        /// </summary>
        public static readonly string ConnectionAlarm = "ConnectionAlarm";
    }
}
