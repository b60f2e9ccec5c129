/*
 * Exposes each string of the resource set as a static read-only property that passes its own name
 * to one shared ResourceManager. The manager is created on first use and reused afterwards, while
 * every property read makes a fresh GetString call, so the text reflects the current UI culture at
 * the moment of the read. A key absent from the resource set yields null instead of an exception,
 * whereas a missing embedded resource fails at lookup time. The class shares its namespace's name,
 * so code in other namespaces reaches it as Resources.Resources.
 */
namespace Resources {
    using System.Resources;

    /// <summary>
    /// Strongly typed access to the strings of Resources.resx, looked up through its
    /// ResourceManager. The build embeds the resx under its project path, as
    /// BrasaDex.src.Resources.Resources.
    /// </summary>
    public class Resources {

        /// <summary>
        /// Caches the shared manager. It stays null until the ResourceManager getter first runs and
        /// is never reset.
        /// </summary>
        private static ResourceManager resourceMan;

        /// <summary>
        /// The internal constructor keeps other assemblies from creating instances, and since every
        /// member is static, an instance would carry nothing.
        /// </summary>
        internal Resources() {
        }

        /// <summary>
        /// Every string property goes through this getter, so the first string read anywhere
        /// triggers creation of the manager.
        /// </summary>
        public static ResourceManager ResourceManager {
            get {
                // ReferenceEquals tests for null without calling any overloaded equality operator.
                if (object.ReferenceEquals(resourceMan, null)) {
                    // The base name must equal the manifest name of the embedded .resources, which
                    // is the namespace path plus the file name without extension. If it differs,
                    // GetString throws MissingManifestResourceException. Satellite assemblies for
                    // other cultures are found relative to this same assembly.
                    resourceMan = new ResourceManager("BrasaDex.src.Resources.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// Each property passes its own name as the key. GetString uses CurrentUICulture, falls
        /// back to the neutral resources, and returns null when no resource set has the key.
        /// </summary>
        public static string AGENT_STATE_LOGOUT {
            get {
                return ResourceManager.GetString("AGENT_STATE_LOGOUT");
            }
        }

        public static string Abandon_Rate {
            get {
                return ResourceManager.GetString("Abandon_Rate");
            }
        }

        /// <summary>
        /// Abandoned and Abandon_Rate are unrelated lookups, and the rate entry is only label text
        /// with no computed value.
        /// </summary>
        public static string Abandoned {
            get {
                return ResourceManager.GetString("Abandoned");
            }
        }

        /// <summary>
        /// The AccessHelper_ keys end in _0 or _1 as part of their names. Each key must match its
        /// resx entry letter for letter, because lookups are case-sensitive.
        /// </summary>
        public static string AccessHelper_Agent_ID_not_found {
            get {
                return ResourceManager.GetString("AccessHelper_Agent_ID_not_found");
            }
        }

        public static string AccessHelper_Queue_ID_not_found_0 {
            get {
                return ResourceManager.GetString("AccessHelper_Queue_ID_not_found_0");
            }
        }

        public static string AccessHelper_Supervisor_ID_not_found_0 {
            get {
                return ResourceManager.GetString("AccessHelper_Supervisor_ID_not_found_0");
            }
        }

        /// <summary>
        /// This long property name is also the full lookup key. Changing the property name without
        /// changing the key string, or the reverse, separates them.
        /// </summary>
        public static string AccessHelper_You_do_not_have_permission_to_perform_the_requested_action_against_the_agent_1 {
            get {
                return ResourceManager.GetString("AccessHelper_You_do_not_have_permission_to_perform_the_requested_action_against_the_agent_1");
            }
        }

        public static string AccessHelper_You_do_not_have_permission_to_perform_the_requested_action_against_the_queue_1 {
            get {
                return ResourceManager.GetString("AccessHelper_You_do_not_have_permission_to_perform_the_requested_action_against_the_queue_1");
            }
        }

        /// <summary>
        /// Report title keys such as Agent_History, Agent_Summary and the _Matrix variants are
        /// separate entries. A _Matrix title is not built from its base title.
        /// </summary>
        public static string Agent_History {
            get {
                return ResourceManager.GetString("Agent_History");
            }
        }

        public static string Agent_Summary {
            get {
                return ResourceManager.GetString("Agent_Summary");
            }
        }

        public static string Agent_Summary_Matrix {
            get {
                return ResourceManager.GetString("Agent_Summary_Matrix");
            }
        }

        /// <summary>
        /// The standalone Average and Maximum keys are distinct from the Average_ and Maximum_
        /// measure keys that follow, and each needs its own resx entry.
        /// </summary>
        public static string Average {
            get {
                return ResourceManager.GetString("Average");
            }
        }

        /// <summary>
        /// Queue depth and time measures come in Average_, Maximum_ and Total_ forms, each looked
        /// up under its own key.
        /// </summary>
        public static string Average_Queue_Depth {
            get {
                return ResourceManager.GetString("Average_Queue_Depth");
            }
        }

        public static string Average_Time_Of_Hold {
            get {
                return ResourceManager.GetString("Average_Time_Of_Hold");
            }
        }

        public static string Average_Time_Serviced {
            get {
                return ResourceManager.GetString("Average_Time_Serviced");
            }
        }

        public static string Average_Time_To_Answer {
            get {
                return ResourceManager.GetString("Average_Time_To_Answer");
            }
        }

        public static string Average_Wait_Time {
            get {
                return ResourceManager.GetString("Average_Wait_Time");
            }
        }

        public static string Average_Wait_Until_Abandon {
            get {
                return ResourceManager.GetString("Average_Wait_Until_Abandon");
            }
        }

        /// <summary>
        /// Every getter reads through the ResourceManager property rather than the resourceMan
        /// field, so it works even before any string has been read.
        /// </summary>
        public static string Call_Detail {
            get {
                return ResourceManager.GetString("Call_Detail");
            }
        }

        public static string Call_Duration {
            get {
                return ResourceManager.GetString("Call_Duration");
            }
        }

        public static string Call_State {
            get {
                return ResourceManager.GetString("Call_State");
            }
        }

        public static string Call_Totals {
            get {
                return ResourceManager.GetString("Call_Totals");
            }
        }

        public static string Call_Totals_Matrix {
            get {
                return ResourceManager.GetString("Call_Totals_Matrix");
            }
        }

        public static string Called_Name {
            get {
                return ResourceManager.GetString("Called_Name");
            }
        }

        public static string Called_User {
            get {
                return ResourceManager.GetString("Called_User");
            }
        }

        public static string Caller_Number {
            get {
                return ResourceManager.GetString("Caller_Number");
            }
        }

        public static string Calling_Name {
            get {
                return ResourceManager.GetString("Calling_Name");
            }
        }

        public static string Calling_User {
            get {
                return ResourceManager.GetString("Calling_User");
            }
        }

        /// <summary>
        /// The key is spelled Confererce_ID in both the property name and the string. A resx entry
        /// spelled any other way is not found, and the property returns null.
        /// </summary>
        public static string Confererce_ID {
            get {
                return ResourceManager.GetString("Confererce_ID");
            }
        }

        /// <summary>
        /// Connected, Disconnected, Discovered and Queued are display texts only, and nothing here
        /// compares or maps call states.
        /// </summary>
        public static string Connected {
            get {
                return ResourceManager.GetString("Connected");
            }
        }

        public static string DNIS_Name {
            get {
                return ResourceManager.GetString("DNIS_Name");
            }
        }

        public static string DNIS_Number {
            get {
                return ResourceManager.GetString("DNIS_Number");
            }
        }

        /// <summary>
        /// DST_Description and DST_Device are separate keys, as are Source_Description and
        /// Source_Device further down, and each returns null on its own if missing.
        /// </summary>
        public static string DST_Description {
            get {
                return ResourceManager.GetString("DST_Description");
            }
        }

        public static string DST_Device {
            get {
                return ResourceManager.GetString("DST_Device");
            }
        }

        public static string DTMF {
            get {
                return ResourceManager.GetString("DTMF");
            }
        }

        public static string Date {
            get {
                return ResourceManager.GetString("Date");
            }
        }

        public static string Disabled {
            get {
                return ResourceManager.GetString("Disabled");
            }
        }

        public static string Disconnected {
            get {
                return ResourceManager.GetString("Disconnected");
            }
        }

        public static string Discovered {
            get {
                return ResourceManager.GetString("Discovered");
            }
        }

        public static string Enabled {
            get {
                return ResourceManager.GetString("Enabled");
            }
        }

        public static string End_Time {
            get {
                return ResourceManager.GetString("End_Time");
            }
        }

        /// <summary>
        /// Error and FailedToExecute are ordinary display strings. Reading them with a missing key
        /// gives null, not an exception.
        /// </summary>
        public static string Error {
            get {
                return ResourceManager.GetString("Error");
            }
        }

        public static string Event_Duration {
            get {
                return ResourceManager.GetString("Event_Duration");
            }
        }

        public static string Event_State {
            get {
                return ResourceManager.GetString("Event_State");
            }
        }

        public static string Event_Time {
            get {
                return ResourceManager.GetString("Event_Time");
            }
        }

        public static string FailedToExecute {
            get {
                return ResourceManager.GetString("FailedToExecute");
            }
        }

        public static string Hour {
            get {
                return ResourceManager.GetString("Hour");
            }
        }

        public static string Hour_Month_Date {
            get {
                return ResourceManager.GetString("Hour_Month_Date");
            }
        }

        /// <summary>
        /// Incoming, Internal and Outgoing are fetched on each read, so changing the UI culture
        /// between reads can give different text.
        /// </summary>
        public static string Incoming {
            get {
                return ResourceManager.GetString("Incoming");
            }
        }

        /// <summary>
        /// Initialization_Failed, Initialization_Revoked and Initializing are three separate keys.
        /// The getters hold no state logic and only return the text.
        /// </summary>
        public static string Initialization_Failed {
            get {
                return ResourceManager.GetString("Initialization_Failed");
            }
        }

        public static string Initialization_Revoked {
            get {
                return ResourceManager.GetString("Initialization_Revoked");
            }
        }

        public static string Initializing {
            get {
                return ResourceManager.GetString("Initializing");
            }
        }

        public static string Internal {
            get {
                return ResourceManager.GetString("Internal");
            }
        }

        public static string Is_Daylight_Savings {
            get {
                return ResourceManager.GetString("Is_Daylight_Savings");
            }
        }

        /// <summary>
        /// LOG_ and the REDIS_ keys below are resource strings too, so their values come from the
        /// resource set for the current UI culture, not from compiled constants like those in
        /// Literals.
        /// </summary>
        public static string LOG_SHUTTING_DOWN_REDIS {
            get {
                return ResourceManager.GetString("LOG_SHUTTING_DOWN_REDIS");
            }
        }

        public static string Lines_In_Use {
            get {
                return ResourceManager.GetString("Lines_In_Use");
            }
        }

        public static string Lines_In_Use_Matrix {
            get {
                return ResourceManager.GetString("Lines_In_Use_Matrix");
            }
        }

        public static string Logged_In {
            get {
                return ResourceManager.GetString("Logged_In");
            }
        }

        public static string Logged_In_Queues {
            get {
                return ResourceManager.GetString("Logged_In_Queues");
            }
        }

        public static string Logged_Out {
            get {
                return ResourceManager.GetString("Logged_Out");
            }
        }

        public static string Maximum {
            get {
                return ResourceManager.GetString("Maximum");
            }
        }

        public static string Maximum_Queue_Depth {
            get {
                return ResourceManager.GetString("Maximum_Queue_Depth");
            }
        }

        public static string Maximum_Time_Of_Hold {
            get {
                return ResourceManager.GetString("Maximum_Time_Of_Hold");
            }
        }

        public static string Maximum_Time_Serviced {
            get {
                return ResourceManager.GetString("Maximum_Time_Serviced");
            }
        }

        public static string Maximum_Time_To_Answer {
            get {
                return ResourceManager.GetString("Maximum_Time_To_Answer");
            }
        }

        public static string Maximum_Wait_Time {
            get {
                return ResourceManager.GetString("Maximum_Wait_Time");
            }
        }

        public static string Month {
            get {
                return ResourceManager.GetString("Month");
            }
        }

        /// <summary>
        /// Multi_Call_Lifecycle_Reports is a title key, while CallDetailReport's column titles are
        /// consts and do not pass through this manager.
        /// </summary>
        public static string Multi_Call_Lifecycle_Reports {
            get {
                return ResourceManager.GetString("Multi_Call_Lifecycle_Reports");
            }
        }

        public static string Outgoing {
            get {
                return ResourceManager.GetString("Outgoing");
            }
        }

        public static string Pin {
            get {
                return ResourceManager.GetString("Pin");
            }
        }

        public static string Processing_History {
            get {
                return ResourceManager.GetString("Processing_History");
            }
        }

        /// <summary>
        /// Queue and Queue_ID are distinct from the consts Strings.QueueNameLabel and
        /// Strings.QueueIdLabel, so changing one does not change the other.
        /// </summary>
        public static string Queue {
            get {
                return ResourceManager.GetString("Queue");
            }
        }

        public static string Queue_ID {
            get {
                return ResourceManager.GetString("Queue_ID");
            }
        }

        public static string Queue_Summary {
            get {
                return ResourceManager.GetString("Queue_Summary");
            }
        }

        public static string Queue_Summary_Matrix {
            get {
                return ResourceManager.GetString("Queue_Summary_Matrix");
            }
        }

        public static string Queued {
            get {
                return ResourceManager.GetString("Queued");
            }
        }

        /// <summary>
        /// Unlike the const channel names in Literals, these REDIS_ values are read at run time.
        /// Editing the resx therefore changes them without recompiling the code that reads them.
        /// </summary>
        public static string REDIS_ACTIVECALL_HASH_KEY {
            get {
                return ResourceManager.GetString("REDIS_ACTIVECALL_HASH_KEY");
            }
        }

        public static string REDIS_AGENT_HASH_KEY {
            get {
                return ResourceManager.GetString("REDIS_AGENT_HASH_KEY");
            }
        }

        public static string REDIS_LINES_IN_USE {
            get {
                return ResourceManager.GetString("REDIS_LINES_IN_USE");
            }
        }

        public static string REDIS_Q_HASH_KEY {
            get {
                return ResourceManager.GetString("REDIS_Q_HASH_KEY");
            }
        }

        public static string REDIS_SERVER_HASH_KEY {
            get {
                return ResourceManager.GetString("REDIS_SERVER_HASH_KEY");
            }
        }

        public static string REDIS_SYSTEM_STATE_KEY {
            get {
                return ResourceManager.GetString("REDIS_SYSTEM_STATE_KEY");
            }
        }

        /// <summary>
        /// REDIS_WATCHED_KEYS returns one string, and this getter does no splitting of it.
        /// </summary>
        public static string REDIS_WATCHED_KEYS {
            get {
                return ResourceManager.GetString("REDIS_WATCHED_KEYS");
            }
        }

        public static string Scope {
            get {
                return ResourceManager.GetString("Scope");
            }
        }

        public static string Server_TIme_Zone {
            get {
                return ResourceManager.GetString("Server_TIme_Zone");
            }
        }

        public static string Site_Name {
            get {
                return ResourceManager.GetString("Site_Name");
            }
        }

        public static string Source_Description {
            get {
                return ResourceManager.GetString("Source_Description");
            }
        }

        public static string Source_Device {
            get {
                return ResourceManager.GetString("Source_Device");
            }
        }

        public static string Start_Time {
            get {
                return ResourceManager.GetString("Start_Time");
            }
        }

        public static string State {
            get {
                return ResourceManager.GetString("State");
            }
        }

        public static string Terminator {
            get {
                return ResourceManager.GetString("Terminator");
            }
        }

        /// <summary>
        /// Total and Total_Calls are different keys, as are the many Total_ measures below, and
        /// each property maps to exactly one resx entry.
        /// </summary>
        public static string Total {
            get {
                return ResourceManager.GetString("Total");
            }
        }

        /// <summary>
        /// The agent time totals (login, service, busy, idle, on call and wrap-up) are separate
        /// label keys placed alphabetically, not grouped by meaning.
        /// </summary>
        public static string Total_Agent_Login_Time {
            get {
                return ResourceManager.GetString("Total_Agent_Login_Time");
            }
        }

        public static string Total_Agent_Service_Time {
            get {
                return ResourceManager.GetString("Total_Agent_Service_Time");
            }
        }

        public static string Total_Busy {
            get {
                return ResourceManager.GetString("Total_Busy");
            }
        }

        public static string Total_Call_No_Agent_Available {
            get {
                return ResourceManager.GetString("Total_Call_No_Agent_Available");
            }
        }

        public static string Total_Calls {
            get {
                return ResourceManager.GetString("Total_Calls");
            }
        }

        public static string Total_Calls_Abandoned {
            get {
                return ResourceManager.GetString("Total_Calls_Abandoned");
            }
        }

        public static string Total_Calls_Exit_Key {
            get {
                return ResourceManager.GetString("Total_Calls_Exit_Key");
            }
        }

        public static string Total_Calls_Missed {
            get {
                return ResourceManager.GetString("Total_Calls_Missed");
            }
        }

        public static string Total_Calls_No_Agent {
            get {
                return ResourceManager.GetString("Total_Calls_No_Agent");
            }
        }

        /// <summary>
        /// No property computes a value, so counts such as received or serviced calls are only
        /// label texts here.
        /// </summary>
        public static string Total_Calls_Received {
            get {
                return ResourceManager.GetString("Total_Calls_Received");
            }
        }

        public static string Total_Calls_Serviced {
            get {
                return ResourceManager.GetString("Total_Calls_Serviced");
            }
        }

        public static string Total_Calls_Timed_Out {
            get {
                return ResourceManager.GetString("Total_Calls_Timed_Out");
            }
        }

        public static string Total_Idle {
            get {
                return ResourceManager.GetString("Total_Idle");
            }
        }

        public static string Total_On_Call {
            get {
                return ResourceManager.GetString("Total_On_Call");
            }
        }

        public static string Total_Time_Of_Hold {
            get {
                return ResourceManager.GetString("Total_Time_Of_Hold");
            }
        }

        public static string Total_Time_Serviced {
            get {
                return ResourceManager.GetString("Total_Time_Serviced");
            }
        }

        public static string Total_Time_To_Answer {
            get {
                return ResourceManager.GetString("Total_Time_To_Answer");
            }
        }

        public static string Total_Wait_Time {
            get {
                return ResourceManager.GetString("Total_Wait_Time");
            }
        }

        public static string Total_Wait_Until_Abandon {
            get {
                return ResourceManager.GetString("Total_Wait_Until_Abandon");
            }
        }

        public static string Total_Wrapup {
            get {
                return ResourceManager.GetString("Total_Wrapup");
            }
        }

        /// <summary>
        /// Unknown is a label like the others. It is not returned as a fallback when another key is
        /// missing; a missing key yields null instead.
        /// </summary>
        public static string Unknown {
            get {
                return ResourceManager.GetString("Unknown");
            }
        }

        /// <summary>
        /// User_Call_Totals is a title string here, while the column headers of the user call
        /// totals report are consts in FensatixResource, not entries here.
        /// </summary>
        public static string User_Call_Totals {
            get {
                return ResourceManager.GetString("User_Call_Totals");
            }
        }

        /// <summary>
        /// VAL_DELETED uses the same upper-case key form as the LOG_ and REDIS_ entries.
        /// </summary>
        public static string VAL_DELETED {
            get {
                return ResourceManager.GetString("VAL_DELETED");
            }
        }

        /// <summary>
        /// WIN32_TZ is read the same way, from the resx entry of that name for the current UI
        /// culture.
        /// </summary>
        public static string WIN32_TZ {
            get {
                return ResourceManager.GetString("WIN32_TZ");
            }
        }

        /// <summary>
        /// The lifecycle_ keys are lower case, and their property names match them exactly because
        /// lookups honour case.
        /// </summary>
        public static string lifecycle_domain_sn {
            get {
                return ResourceManager.GetString("lifecycle_domain_sn");
            }
        }

        public static string lifecycle_log_time {
            get {
                return ResourceManager.GetString("lifecycle_log_time");
            }
        }

        /// <summary>
        /// Each lifecycle_query_ property makes a separate lookup on every read. ResourceManager
        /// caches the resource sets it loads, so repeated reads do not reload them.
        /// </summary>
        public static string lifecycle_query_affected {
            get {
                return ResourceManager.GetString("lifecycle_query_affected");
            }
        }

        public static string lifecycle_query_data {
            get {
                return ResourceManager.GetString("lifecycle_query_data");
            }
        }

        public static string lifecycle_query_endtime {
            get {
                return ResourceManager.GetString("lifecycle_query_endtime");
            }
        }

        public static string lifecycle_query_error {
            get {
                return ResourceManager.GetString("lifecycle_query_error");
            }
        }

        /// <summary>
        /// The querygroupid, queryid, querymetaid and rowexecutemetaid keys differ only in their
        /// suffixes, and a typo in any key string returns null rather than failing.
        /// </summary>
        public static string lifecycle_query_querygroupid {
            get {
                return ResourceManager.GetString("lifecycle_query_querygroupid");
            }
        }

        public static string lifecycle_query_queryid {
            get {
                return ResourceManager.GetString("lifecycle_query_queryid");
            }
        }

        public static string lifecycle_query_querymetaid {
            get {
                return ResourceManager.GetString("lifecycle_query_querymetaid");
            }
        }

        public static string lifecycle_query_reportdatetime {
            get {
                return ResourceManager.GetString("lifecycle_query_reportdatetime");
            }
        }

        /// <summary>
        /// Adding a lifecycle_ entry to the resx does not create a property; a matching getter with
        /// the same key text has to be written.
        /// </summary>
        public static string lifecycle_query_reportid {
            get {
                return ResourceManager.GetString("lifecycle_query_reportid");
            }
        }

        public static string lifecycle_query_roundtrip {
            get {
                return ResourceManager.GetString("lifecycle_query_roundtrip");
            }
        }

        public static string lifecycle_query_rowexecutemetaid {
            get {
                return ResourceManager.GetString("lifecycle_query_rowexecutemetaid");
            }
        }

        public static string lifecycle_query_schedulegroupid {
            get {
                return ResourceManager.GetString("lifecycle_query_schedulegroupid");
            }
        }

        /// <summary>
        /// lifecycle_query_starttime and lifecycle_query_endtime are separate keys, and each
        /// returns null independently if absent.
        /// </summary>
        public static string lifecycle_query_starttime {
            get {
                return ResourceManager.GetString("lifecycle_query_starttime");
            }
        }
    }
}
