/*
 * Holds one call record as a flat set of properties, each a getter and setter over its own private
 * field with no checks, plus two static lookups keyed by the same display labels. GetColumnNames
 * turns a label such as "Caller Info#Number" into the matching property name, "CALLING_NUMBER",
 * and GetGroup puts the same label into "Scope", "Queue" or "CallData". The instance and the
 * static methods share no state, and no call order is required. A new object starts with null
 * strings, zero integers, false and DateTime.MinValue until each property is set.
 */
using System;
using System.Collections.Generic;

namespace BrasaDex.Model
{
    public class MultiCallLifecycle
    {
        /// <summary>
        /// The empty constructor assigns nothing, so readers must treat 0 and DateTime.MinValue as
        /// "not set" rather than as a real id or time.
        /// </summary>
        public MultiCallLifecycle()
        {

        }

        /// <summary>
        /// This is the text form of the abandoned state, beside the bool IS_ABANDONED below;
        /// nothing here keeps the two in step, so setting one leaves the other unchanged.
        /// </summary>
        private string _abandoned;
        public string ABANDONED
        {
            get { return _abandoned; }
            set { _abandoned = value; }
        }

        private Int64 _callid;
        public Int64 CALL_ID
        {
            get { return _callid; }
            set { _callid = value; }
        }

        /// <summary>
        /// This is separate from SCOPE further down: the "Scope" label resolves to SCOPE, so no
        /// label in GetColumnNames yields CALL_SCOPE.
        /// </summary>
        private string _callscope;
        public string CALL_SCOPE
        {
            get { return _callscope; }
            set { _callscope = value; }
        }

        private string _calledname;
        public string CALLED_NAME
        {
            get { return _calledname; }
            set { _calledname = value; }
        }

        private string _calledno;
        public string CALLED_NUMBER
        {
            get { return _calledno; }
            set { _calledno = value; }
        }

        private string _calleduser;
        public string CALLED_USER
        {
            get { return _calleduser; }
            set { _calleduser = value; }
        }

        private string _callingname;
        public string CALLING_NAME
        {
            get { return _callingname; }
            set { _callingname = value; }
        }

        private string _callingno;
        public string CALLING_NUMBER
        {
            get { return _callingno; }
            set { _callingno = value; }
        }

        private string _callinguser;
        public string CALLING_USER
        {
            get { return _callinguser; }
            set { _callinguser = value; }
        }

        /// <summary>
        /// CONFERENCE_ID, CALL_SCOPE, CS_DURATION, DURATION, END_TIME, IS_ABANDONED,
        /// IS_DAYLIGHT_SAVINGS, PIN, SERVER_TZ, STATE and WIN32_TZ have no label in either lookup,
        /// so passing "CONFERENCE_ID" to GetColumnNames just returns "CONFERENCE_ID" through the
        /// fallback.
        /// </summary>
        private Int64 _conference_id;
        public Int64 CONFERENCE_ID
        {
            get { return _conference_id; }
            set { _conference_id = value; }
        }

        /// <summary>
        /// CS_DURATION, CS_START_TIME and CS_STATE are independent of DURATION, START_TIME and
        /// STATE. Nothing computes a duration from start and end times, so the unit is whatever the
        /// setter supplies.
        /// </summary>
        private Int64 _cs_duration;
        public Int64 CS_DURATION
        {
            get { return _cs_duration; }
            set { _cs_duration = value; }
        }

        private DateTime _cs_start_time;
        public DateTime CS_START_TIME
        {
            get { return _cs_start_time; }
            set { _cs_start_time = value; }
        }

        private string _cs_state;
        public string CS_STATE
        {
            get { return _cs_state; }
            set { _cs_state = value; }
        }

        private string _dnis_name;
        public string DNIS_NAME
        {
            get { return _dnis_name; }
            set { _dnis_name = value; }
        }

        private string _dnis_number;
        public string DNIS_NUMBER
        {
            get { return _dnis_number; }
            set { _dnis_number = value; }
        }

        private string _dst_device;
        public string DST_DEVICE
        {
            get { return _dst_device; }
            set { _dst_device = value; }
        }

        private string _dtmf;
        public string DTMF
        {
            get { return _dtmf; }
            set { _dtmf = value; }
        }

        private Int64 _duration;
        public Int64 DURATION
        {
            get { return _duration; }
            set { _duration = value; }
        }

        /// <summary>
        /// An unset END_TIME reads as DateTime.MinValue. So END_TIME minus a real START_TIME gives
        /// a large negative span.
        /// </summary>
        private DateTime _end_time;
        public DateTime END_TIME
        {
            get { return _end_time; }
            set { _end_time = value; }
        }

        private bool _is_abandoned;
        public bool IS_ABANDONED
        {
            get { return _is_abandoned; }
            set { _is_abandoned = value; }
        }

        /// <summary>
        /// This is kept as a string, like SERVER_TZ and WIN32_TZ, and the class never applies any
        /// of them to START_TIME or END_TIME, which stay exactly as set.
        /// </summary>
        private string _is_daylight_savings;
        public string IS_DAYLIGHT_SAVINGS
        {
            get { return _is_daylight_savings; }
            set { _is_daylight_savings = value; }
        }

        private string _pin;
        public string PIN
        {
            get { return _pin; }
            set { _pin = value; }
        }

        private string _queue;
        public string QUEUE
        {
            get { return _queue; }
            set { _queue = value; }
        }

        private string _scope;
        public string SCOPE
        {
            get { return _scope; }
            set { _scope = value; }
        }

        private string _server;
        public string SERVER
        {
            get { return _server; }
            set { _server = value; }
        }

        private string _server_tz;
        public string SERVER_TZ
        {
            get { return _server_tz; }
            set { _server_tz = value; }
        }

        private string _src_device;
        public string SRC_DEVICE
        {
            get { return _src_device; }
            set { _src_device = value; }
        }

        private DateTime _start_time;
        public DateTime START_TIME
        {
            get { return _start_time; }
            set { _start_time = value; }
        }

        private string _state;
        public string STATE
        {
            get { return _state; }
            set { _state = value; }
        }

        private string _terminate;
        public string TERMINATE
        {
            get { return _terminate; }
            set { _terminate = value; }
        }

        private string _win32_tz;
        public string WIN32_TZ
        {
            get { return _win32_tz; }
            set { _win32_tz = value; }
        }

        /// <summary>
        /// Matches the label exactly and case-sensitively, and several spellings share one result,
        /// e.g. "Source Device" and "Src Device" both give "SRC_DEVICE". An unmatched label comes
        /// back unchanged, so lower-case "src device" returns "src device". A null label matches no
        /// case and returns null.
        /// </summary>
        public static string GetColumnNames(string col)
        {
            switch(col)
            {
                case "Scope":
                    return "SCOPE";
                case "CS State":
                case "CS_State":
                    return "CS_STATE";
                case "CS Start Time":
                case "CS_Start_Time":
                    return "CS_START_TIME";
                case "Caller Info#Name":
                // Returning itself here is the same as the fallback. The matching case in GetGroup
                // is what matters, since without it "CALLING_NAME" would be returned as its own
                // group instead of "CallData".
                case "CALLING_NAME":
                    return "CALLING_NAME";
                case "Caller Info#Number":
                    return "CALLING_NUMBER";
                case "Caller Info#User":
                    return "CALLING_USER";
                case "Called Info#User":
                    return "CALLED_USER";
                case "Called Info#Name":
                    return "CALLED_NAME";
                case "Called Info#Number":
                    return "CALLED_NUMBER";
                case "DNIS Info#Number":
                    return "DNIS_NUMBER";
                case "DNIS Info#Name":
                    return "DNIS_NAME";
                case "Start Time":
                    return "START_TIME";
                case "Queue":
                    return "QUEUE";
                case "Abandoned":
                    return "ABANDONED";
                case "Source Device":
                case "Src Device":
                    return "SRC_DEVICE";
                case "Destination Device":
                    return "DST_DEVICE";
                case "Terminate":
                    return "TERMINATE";   
                case "Server":
                    return "SERVER";
                case "Call ID":
                    return "CALL_ID";
                case "DTMF":
                    return "DTMF";           
            }
            return col;
        }

        /// <summary>
        /// Sorts the same 24 labels that GetColumnNames accepts: "Scope" and "Call ID" go to
        /// "Scope", "Queue" to "Queue", and all others to "CallData". A label added to one switch
        /// but not the other falls through unchanged in the other.
        /// </summary>
        public static string GetGroup(string col)
        {
            switch (col)
            {
                case "Scope":
                    return "Scope";
                case "CS State":
                case "CS_State":
                    return "CallData";
                case "CS Start Time":
                case "CS_Start_Time":
                    return "CallData";
                case "Caller Info#Name":
                case "CALLING_NAME" :
                    return "CallData";
                case "Caller Info#Number":
                    return "CallData";
                case "Caller Info#User":
                    return "CallData";
                case "Called Info#User":
                    return "CallData";
                case "Called Info#Name":
                    return "CallData";
                case "Called Info#Number":
                    return "CallData";
                case "DNIS Info#Number":
                    return "CallData";
                case "DNIS Info#Name":
                    return "CallData";
                case "Start Time":
                    return "CallData";
                case "Queue":
                    return "Queue";
                case "Abandoned":
                    return "CallData";
                case "Source Device":
                case "Src Device":
                    return "CallData";
                case "Destination Device":
                    return "CallData";
                case "Terminate":
                    return "CallData";
                case "Server":
                    return "CallData";
                // "Call ID" has a group here and maps to "CALL_ID" in GetColumnNames.
                case "Call ID":
                    return "Scope";
                case "DTMF":
                    return "CallData";
            }
            // An unknown label becomes its own group, so "Priority" yields a group named
            // "Priority", and null yields null.
            return col;
        }
    }
}
