namespace BrasaDex.Query
{
    /// <summary>
    /// Per-call columns the queue summary data query returns for the interval view; each name is
    /// its column.
    /// </summary>
    public static class Column
    {
        public const string Queue = "Queue";
        public const string FirstDateTime = "FirstDateTime";
        public const string Last_Event_Timestamp = "Last_Event_Timestamp";
        public const string Calls = "Calls";
        public const string Botched = "Botched";
        public const string Agents_Invite = "Agents_Invite";
        public const string Agents_Answered = "Agents_Answered";
        public const string Target_Type = "Target_Type";
        public const string Total_Wait = "Total_Wait";
        public const string ACD_Call_Handle_Time = "ACD_Call_Handle_Time";
    }
}
