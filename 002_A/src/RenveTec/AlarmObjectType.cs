using A;

namespace RenveTec
{
    /// <summary>
    /// ALARM.OBJECT_TYPE texts, one per kind of object an alarm watches. The agent and server
    /// texts are the ones the server monitor reads its agent alarms ("TH") and feature-key alarms
    /// ("DialPlan") by; the queue text is the monitor's hidden string 2400.
    /// </summary>
    static class AlarmObjectType
    {
        public static readonly string AGENT = "TH";
        public static readonly string SERVER = "DialPlan";

        public static string QUEUE
        {
            get { return EncodedStrings.Get(2400); }
        }
    }
}
