/*
 * Turns a stored report field key into the header text shown for that column, through one static
 * switch from Y.ReportFields constants to properties of Resources.Resources. GetLabel keeps no
 * state and needs no setup or call order. Any key it does not know is handed back unchanged, so
 * callers can pass every key they hold without checking it first.
 */
namespace BrasaDex.BusinessLogic
{
    /// <summary>
    /// Maps stored report field keys (constants on Y.ReportFields) to localized column labels from the
    /// resource file.
    /// </summary>
    internal class FieldLabels
    {
        /// <summary>
        /// Matching compares the whole string exactly and case-sensitively. A key that differs from
        /// a constant only in letter case, or by surrounding spaces, is not matched and comes back
        /// unchanged through the default branch. The resource property is read on each call;
        /// nothing is cached in this class.
        /// </summary>
        public static string GetLabel(string v)
        {
            // C# rejects duplicate case labels, so every Y.ReportFields constant listed here must hold a
            // distinct string value.
            switch (v)
            {
                // Pairs are taken as written here, and the label chosen for a key does not always
                // share its wording. To change a column header, find the case for that key rather
                // than a resource with a similar name.
                case Y.ReportFields.ASSIGNED: return Resources.Resources.Average_Queue_Depth;
                case Y.ReportFields.ASSISTED_SERVICE: return Resources.Resources.Site_Name;
                case Y.ReportFields.AVAILABLE: return Resources.Resources.Abandon_Rate;
                case Y.ReportFields.AVG_AVAILABLE: return Resources.Resources.Average_Time_To_Answer;
                case Y.ReportFields.AVG_CALL_SERVICED: return Resources.Resources.Average_Time_Serviced;
                case Y.ReportFields.AVG_HOLD_TIME: return Resources.Resources.Average;
                case Y.ReportFields.AVG_LOGIN_TIME: return Resources.Resources.Average_Wait_Time;
                case Y.ReportFields.AVG_TIME_TO_ABANDON: return Resources.Resources.Average_Wait_Until_Abandon;
                case Y.ReportFields.BUSY: return Resources.Resources.Called_Name;
                // C and CN, three lines apart, both return Caller_Number, so those two keys get
                // the same header.
                case Y.ReportFields.C: return Resources.Resources.Caller_Number;
                case Y.ReportFields.CALLED_USER: return Resources.Resources.Called_User;
                case Y.ReportFields.CD: return Resources.Resources.Calling_Name;
                case Y.ReportFields.CN: return Resources.Resources.Caller_Number;
                case Y.ReportFields.CU: return Resources.Resources.Calling_User;
                case Y.ReportFields.CONFERENCE_ID: return Resources.Resources.Confererce_ID;
                case Y.ReportFields.DNIS_NAME: return Resources.Resources.DNIS_Name;
                case Y.ReportFields.DNIS: return Resources.Resources.DNIS_Number;
                case Y.ReportFields.DST_DESC: return Resources.Resources.DST_Description;
                case Y.ReportFields.DST_DEVICE: return Resources.Resources.DST_Device;
                case Y.ReportFields.DTMF: return Resources.Resources.DTMF;
                // ELAPSED_DURATION is headed Call_Duration, while EVENT_DURATION further down has
                // its own Event_Duration label, so the two durations stay apart in the grid.
                case Y.ReportFields.ELAPSED_DURATION: return Resources.Resources.Call_Duration;
                case Y.ReportFields.END_TIME: return Resources.Resources.End_Time;
                case Y.ReportFields.EVENT_DURATION: return Resources.Resources.Event_Duration;
                case Y.ReportFields.EVENT_STATE: return Resources.Resources.Event_State;
                case Y.ReportFields.EVENT_TIME: return Resources.Resources.Event_Time;
                case Y.ReportFields.EXIT_KEY: return Resources.Resources.Abandoned;
                case Y.ReportFields.IS_DST: return Resources.Resources.Is_Daylight_Savings;
                case Y.ReportFields.MAX_CALL_SERVICED: return Resources.Resources.Maximum;
                case Y.ReportFields.MAX_HOLD_TIME: return Resources.Resources.Maximum_Queue_Depth;
                // MAX_LOGIN_TIME and TOTAL_MAX_TIME_TO_ANSWER further down both return
                // Maximum_Time_To_Answer, so a grid showing both keys shows that header twice.
                case Y.ReportFields.MAX_LOGIN_TIME: return Resources.Resources.Maximum_Time_To_Answer;
                case Y.ReportFields.MAX_TIME_TO_ABANDON: return Resources.Resources.Maximum_Wait_Time;
                case Y.ReportFields.PIN: return Resources.Resources.Pin;
                // QUEUE_ID is headed Queue and QUEUE_SERIAL is headed Queue_ID, so the header that
                // reads as an ID belongs to the serial key.
                case Y.ReportFields.QUEUE_ID: return Resources.Resources.Queue;
                case Y.ReportFields.QUEUE_SERIAL: return Resources.Resources.Queue_ID;
                case Y.ReportFields.SCOPE: return Resources.Resources.Scope;
                case Y.ReportFields.SERVER_TZ: return Resources.Resources.Server_TIme_Zone;
                case Y.ReportFields.SOURCE_DESC: return Resources.Resources.Source_Description;
                case Y.ReportFields.SOURCE_DEVICE: return Resources.Resources.Source_Device;
                case Y.ReportFields.START_TIME: return Resources.Resources.Start_Time;
                case Y.ReportFields.STATE: return Resources.Resources.State;
                // The four TELEPHONE_* keys map to the single words Incoming, Internal, Outgoing
                // and Queued rather than to a metric label.
                case Y.ReportFields.TELEPHONE_CALL: return Resources.Resources.Incoming;
                case Y.ReportFields.TELEPHONE_INTERNAL: return Resources.Resources.Internal;
                case Y.ReportFields.TELEPHONE_OUTGOING: return Resources.Resources.Outgoing;
                case Y.ReportFields.TELEPHONE_QUEUED: return Resources.Resources.Queued;
                case Y.ReportFields.TOTAL_AGENT_LOGIN_TIME: return Resources.Resources.Total_Agent_Login_Time;
                case Y.ReportFields.TOTAL_AGENT_SERVICE_TIME: return Resources.Resources.Total_Agent_Service_Time;
                case Y.ReportFields.TOTAL_CALLS_ABANDONED: return Resources.Resources.Total_Calls_Abandoned;
                case Y.ReportFields.TOTAL_CALLS_EXIT_KEY: return Resources.Resources.Total_Calls_Exit_Key;
                case Y.ReportFields.TOTAL_CALLS_RECEIVED: return Resources.Resources.Total_Calls_Received;
                case Y.ReportFields.TOTAL_CALLS_SERVICED: return Resources.Resources.Total_Calls_Serviced;
                case Y.ReportFields.TOTAL_CALLS_TIMED_OUT: return Resources.Resources.Total_Calls_Timed_Out;
                case Y.ReportFields.TERMINATOR: return Resources.Resources.Terminator;
                case Y.ReportFields.TOTAL_TELEPHONE_CALLS_MISSED: return Resources.Resources.Total_Calls_Missed;
                case Y.ReportFields.TUTAL: return Resources.Resources.Total;
                case Y.ReportFields.TOTAL_HOLD_TIME: return Resources.Resources.Total_Time_Of_Hold;
                case Y.ReportFields.TOTAL_MAX_HOLD_TIME: return Resources.Resources.Maximum_Time_Of_Hold;
                case Y.ReportFields.TOTAL_SERVICED_TIME: return Resources.Resources.Total_Time_Serviced;
                case Y.ReportFields.TOTAL_MAX_SERVICED_TIME: return Resources.Resources.Maximum_Time_Serviced;
                case Y.ReportFields.TOTAL_TIME_TO_ANSWER: return Resources.Resources.Total_Time_To_Answer;
                case Y.ReportFields.TOTAL_MAX_TIME_TO_ANSWER: return Resources.Resources.Maximum_Time_To_Answer;
                case Y.ReportFields.TOTAL_WAIT_TIME: return Resources.Resources.Total_Wait_Time;
                case Y.ReportFields.TOTAL_WAIT_UNTIL_ABANDON: return Resources.Resources.Total_Wait_Until_Abandon;
                case Y.ReportFields.WIN32_TZ: return Resources.Resources.WIN32_TZ;
                case Y.ReportFields.TOTAL_CALLS_NO_AGENT_AVAIL: return Resources.Resources.Total_Call_No_Agent_Available;

                // Returning the key itself keeps the grid showing something for fields added to
                // Y.ReportFields without a label.
                default: return v;
            }
        }

    }
}
