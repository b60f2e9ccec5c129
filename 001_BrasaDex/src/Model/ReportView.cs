/*
 * Holds the settings of one report as flat properties. These cover ids for the report, user,
 * server, agent, queue and line; the report type as text and as an Int64; and text for range,
 * interval, grouping, where, operator, value, select, ordering, menu items, start and end times
 * and a header. Each property is a getter and setter over its own field with no checks. Every
 * string starts null and REPORT_TYPE_ID starts at 0 until assigned.
 */
using System;

namespace BrasaDex.Model
{
    public class ReportView
    {
        public ReportView()
        {

        }

        private string _reportid;
        public string REPORT_ID
        {
            get { return _reportid; }
            set { _reportid = value; }
        }

        private string _userid;
        public string USER_ID
        {
            get { return _userid ; }
            set { _userid = value; }
        }

        /// <summary>
        /// The text REPORT_TYPE and the Int64 REPORT_TYPE_ID below are set independently, and
        /// nothing derives one from the other.
        /// </summary>
        private string _reporttype;
        public string REPORT_TYPE
        {
            get { return _reporttype ; }
            set { _reporttype  = value; }
        }

        private Int64 _reporttypeid;
        public Int64 REPORT_TYPE_ID
        {
            get { return _reporttypeid; }
            set { _reporttypeid = value; }
        }

        private string _serverid;
        public string SERVER_ID
        {
            get { return _serverid; }
            set { _serverid = value; }
        }

        private string _agentid;
        public string AGENT_ID
        {
            get { return _agentid; }
            set { _agentid = value; }
        }

        private string _queueid;
        public string QUEUE_ID
        {
            get { return _queueid; }
            set { _queueid = value; }
        }

        private string _lineid;
        public string LINE_ID
        {
            get { return _lineid; }
            set { _lineid = value; }
        }

        private string _calltotaltype;
        public string CALL_TOTAL_TYPE
        {
            get { return _calltotaltype; }
            set { _calltotaltype = value; }
        }

        private string _range;
        public string RANGE
        {
            get { return _range; }
            set { _range = value; }
        }

        /// <summary>
        /// These are spelt GROUPBY and GROUPBY_X here but GROUP_BY and GROUP_BY_X in QueryDetail.
        /// Neither class refers to the other, so renaming one does not carry over.
        /// </summary>
        private string _groupby;
        public string GROUPBY
        {
            get { return _groupby; }
            set { _groupby = value; }
        }

        private string _groupbyx;
        public string GROUPBY_X
        {
            get { return _groupbyx; }
            set { _groupbyx = value; }
        }

        private string _reportname;
        public string REPORT_NAME
        {
            get { return _reportname; }
            set { _reportname = value; }
        }

        private string _interval;
        public string INTERVAL
        {
            get { return _interval; }
            set { _interval = value; }
        }

        /// <summary>
        /// WHERE_STRING and WHERE_STRING_ORIGINAL are separate fields. Assigning WHERE_STRING does
        /// not copy the earlier value into WHERE_STRING_ORIGINAL, so a caller wanting both must set
        /// both.
        /// </summary>
        private string _wherestring;
        public string WHERE_STRING
        {
            get { return _wherestring; }
            set { _wherestring = value; }
        }

        private string _wherestringoriginal;
        public string WHERE_STRING_ORIGINAL
        {
            get { return _wherestringoriginal; }
            set { _wherestringoriginal = value; }
        }

        private string _operatorstring;
        public string OPERATOR_STRING
        {
            get { return _operatorstring; }
            set { _operatorstring = value; }
        }

        private string _valuestring;
        public string VALUE_STRING
        {
            get { return _valuestring; }
            set { _valuestring = value; }
        }

        private string _selectstring;
        public string SELECT_STRING
        {
            get { return _selectstring; }
            set { _selectstring = value; }
        }

        private string _orderby;
        public string ORDER_BY
        {
            get { return _orderby; }
            set { _orderby = value; }
        }

        private string _orderstring;
        public string ORDER_STRING
        {
            get { return _orderstring; }
            set { _orderstring = value; }
        }

        private string _menuitems;
        public string MENU_ITEMS
        {
            get { return _menuitems; }
            set { _menuitems = value; }
        }

        /// <summary>
        /// Times are strings here, unlike the DateTime START_TIME and END_TIME of
        /// MultiCallLifecycle. No parsing or range check happens, and an unset value is null rather
        /// than DateTime.MinValue.
        /// </summary>
        private string _starttime;
        public string START_TIME
        {
            get { return _starttime; }
            set { _starttime = value; }
        }

        private string _endtime;
        public string END_TIME
        {
            get { return _endtime; }
            set { _endtime = value; }
        }

        private string _header;
        public string HEADER
        {
            get { return _header; }
            set { _header = value; }
        }
    }
}
