/*
 * Describes one call-detail record as a flat set of settable properties, one per column. It also
 * gives two static lookups keyed by those property names written in upper case. GetColumnNames
 * turns a field name into the heading shown for it, and GetGroup turns a field name into the name
 * of the field it is grouped under. Both are plain switches with no shared state, so they can be
 * called in any order. Each returns its input unchanged for a name it does not list, so unknown
 * names pass through rather than failing.
 */
using System;

namespace BrasaDex.Model
{
    /// <summary>
    /// Holds values only: no property checks or converts what is set. Reference-typed properties
    /// start as null, numbers as 0, bools as false and DateTime properties as DateTime.MinValue
    /// until assigned.
    /// </summary>
    public class CallDetail
    {
        public  long CALL_ID { get; set; }
        public  string SERVER_TZ { get; set; }
        public  string WIN32_TZ { get; set; }
        /// <summary>
        /// Kept as a string, unlike IS_ABANDONED, so its content is free text and not a parsed true
        /// or false.
        /// </summary>
        public  string IS_DAYLIGHT_SAVINGS { get; set; }
        public  DateTime START_TIME { get; set; }
        public  string SCOPE { get; set; }
        public  string STATE { get; set; }
        /// <summary>
        /// IS_ABANDONED is a bool while ABANDONED below is a separate string; nothing here links
        /// the two, so setting one leaves the other as it was.
        /// </summary>
        public  bool IS_ABANDONED { get; set; }
        public  string CALL_LEG { get; set; }
        public  string RECIPIENT_NAME { get; set; }
        public  string RECIPIENT_NUMBER { get; set; }
        public  string TYPE { get; set; }
        public  long DURATION { get; set; }
        public  DateTime END_TIME { get; set; }
        public  string CALL_SCOPE { get; set; }
        public  string TERMINATE { get; set; }
        public  string SRC_DEVICE { get; set; }
        public  string SRC_DESCRIPTION { get; set; }
        public  string CALLING_NAME { get; set; }
        public  string CALLING_NUMBER { get; set; }
        public  string CALLING_USER { get; set; }
        public  string PIN { get; set; }
        public  string DNIS_NAME { get; set; }
        public  string DNIS_NUMBER { get; set; }
        /// <summary>
        /// In GetGroup this field falls under STATE together with SCOPE and STATE itself.
        /// </summary>
        public  string ABANDONED { get; set; }
        public  string SERVER { get; set; }
        public  DateTime EVENT_TIME { get; set; }
        public  long EVENT_DURATION { get; set; }
        public  string EVENT_STATE { get; set; }
        public  string QUEUE { get; set; }
        public  long CONFERENCE_ID { get; set; }
        public  string DST_DEVICE { get; set; }
        public  string DST_DESCRIPTION { get; set; }
        public  string CALLED_NAME { get; set; }
        public  string CALLED_NUMBER { get; set; }
        public  string CALLED_USER { get; set; }
        public  string DTMF { get; set; }
        public  long CS_DURATION { get; set; }

        /// <summary>
        /// Maps a field name to its report column heading. Most fields map to themselves; the
        /// exception is ABANDONED. Any unlisted name, including an empty
        /// string, is returned unchanged. Matching is case-sensitive, so "call_id" falls through to
        /// the default. A null argument is also returned as null, since switch on a null string
        /// goes to default.
        /// </summary>
        public static string GetColumnNames(string col)
        {
            switch (col)
            {
                case "CALL_ID":
                    return "CALL_ID";
                case "SERVER_TZ":
                    return "SERVER_TZ";
                case "WIN32_TZ":
                    return "WIN32_TZ";
                case "IS_DAYLIGHT_SAVINGS":
                    return "IS_DAYLIGHT_SAVINGS";
                case "START_TIME":
                    return "START_TIME";
                case "SCOPE":
                    return "SCOPE";
                case "STATE":
                    return "STATE";
                case "IS_ABANDONED":
                    return "IS_ABANDONED";
                case "CALL_LEG":
                    return "CALL_LEG";
                case "RECIPIENT_NAME":
                    return "RECIPIENT_NAME";
                case "RECIPIENT_NUMBER":
                    return "RECIPIENT_NUMBER";
                case "TYPE":
                    return "TYPE";
                case "DURATION":
                    return "DURATION";
                case "END_TIME":
                    return "END_TIME";
                case "CALL_SCOPE":
                    return "CALL_SCOPE";
                case "TERMINATE":
                    return "TERMINATE";
                case "SRC_DEVICE":
                    return "SRC_DEVICE";
                case "SRC_DESCRIPTION":
                    return "SRC_DESCRIPTION";
                case "CALLING_NAME":
                    return "CALLING_NAME";
                case "CALLING_NUMBER":
                    return "CALLING_NUMBER";
                case "CALLING_USER":
                    return "CALLING_USER";
                case "PIN":
                    return "PIN";
                case "DNIS_NAME":
                    return "DNIS_NAME";
                case "DNIS_NUMBER":
                    return "DNIS_NUMBER";
                // A caller asking for the heading of ABANDONED gets EXCEPTION, so code that later
                // matches columns by heading must look for EXCEPTION, not the property name.
                case "ABANDONED":
                    return "EXCEPTION";
                case "SERVER":
                    return "SERVER";
                case "EVENT_TIME":
                    return "EVENT_TIME";
                case "EVENT_DURATION":
                    return "EVENT_DURATION";
                case "EVENT_STATE":
                    return "EVENT_STATE";
                case "QUEUE":
                    return "QUEUE";
                case "CONFERENCE_ID":
                    // CONFERENCE_ID takes its own heading, so no other field shares it.
                    return "CONFERENCE_ID";
                case "DST_DEVICE":
                    return "DST_DEVICE";
                case "DST_DESCRIPTION":
                    return "DST_DESCRIPTION";
                case "CALLED_NAME":
                    return "CALLED_NAME";
                case "CALLED_NUMBER":
                    return "CALLED_NUMBER";
                case "CALLED_USER":
                    return "CALLED_USER";
                case "DTMF":
                    return "DTMF";
                case "CS_DURATION":
                    return "CS_DURATION";
                default:
                    return col;
            }
        }

        /// <summary>
        /// Maps a field name to the name of the field it is grouped under. Most fields fall under
        /// CALL_ID. SCOPE, STATE and ABANDONED fall under STATE, and SERVER, EVENT_DURATION and
        /// DTMF fall under SERVER. CALL_ID, SERVER_TZ, WIN32_TZ, IS_DAYLIGHT_SAVINGS, IS_ABANDONED
        /// and TYPE each form their own group. Every group name returned is itself a listed field
        /// that maps to itself, so applying GetGroup twice gives the same result as once. For
        /// example, GetGroup("DTMF") is "SERVER" and GetGroup("SERVER") is again "SERVER".
        /// </summary>
        public static string GetGroup(string col)
        {
            // Matching is case-sensitive, as in GetColumnNames. Group keys are raw field names,
            // not headings, and none of them is ABANDONED, so passing a group key to
            // GetColumnNames returns it unchanged.
            switch (col)
            {
                case "CALL_ID":
                    return "CALL_ID";
                case "SERVER_TZ":
                    return "SERVER_TZ";
                case "WIN32_TZ":
                    return "WIN32_TZ";
                case "IS_DAYLIGHT_SAVINGS":
                    return "IS_DAYLIGHT_SAVINGS";
                case "START_TIME":
                    return "CALL_ID";
                // SCOPE joins STATE's group, whereas CALL_SCOPE goes to CALL_ID, so the two scope
                // fields are grouped apart.
                case "SCOPE":
                    return "STATE";
                case "STATE":
                    return "STATE";
                case "IS_ABANDONED":
                    return "IS_ABANDONED";
                case "CALL_LEG":
                    return "CALL_ID";
                case "RECIPIENT_NAME":
                    return "CALL_ID";
                case "RECIPIENT_NUMBER":
                    return "CALL_ID";
                case "TYPE":
                    return "TYPE";
                case "DURATION":
                    return "CALL_ID";
                case "END_TIME":
                    return "CALL_ID";
                case "CALL_SCOPE":
                    return "CALL_ID";
                case "TERMINATE":
                    return "CALL_ID";
                case "SRC_DEVICE":
                    return "CALL_ID";
                case "SRC_DESCRIPTION":
                    return "CALL_ID";
                case "CALLING_NAME":
                    return "CALL_ID";
                case "CALLING_NUMBER":
                    return "CALL_ID";
                case "CALLING_USER":
                    return "CALL_ID";
                case "PIN":
                    return "CALL_ID";
                case "DNIS_NAME":
                    return "CALL_ID";
                case "DNIS_NUMBER":
                    return "CALL_ID";
                case "ABANDONED":
                    return "STATE";
                case "SERVER":
                    return "SERVER";
                case "EVENT_TIME":
                    return "CALL_ID";
                // EVENT_DURATION groups under SERVER, while EVENT_TIME and EVENT_STATE group under
                // CALL_ID, so the three EVENT_ fields do not share a group.
                case "EVENT_DURATION":
                    return "SERVER";
                case "EVENT_STATE":
                    return "CALL_ID";
                case "QUEUE":
                    return "CALL_ID";
                // CONFERENCE_ID has a heading of its own, yet it shares the CALL_ID group with
                // most other fields.
                case "CONFERENCE_ID":
                    return "CALL_ID";
                case "DST_DEVICE":
                    return "CALL_ID";
                case "DST_DESCRIPTION":
                    return "CALL_ID";
                case "CALLED_NAME":
                    return "CALL_ID";
                case "CALLED_NUMBER":
                    return "CALL_ID";
                case "CALLED_USER":
                    return "CALL_ID";
                // DTMF is the last of the three fields placed in the SERVER group.
                case "DTMF":
                    return "SERVER";
                case "CS_DURATION":
                    return "CALL_ID";
                // Unlisted names, including null and lower-case spellings, come back unchanged, so
                // an unknown field forms a group of its own named after itself.
                default:
                    return col;
            }
        }

	}
}
