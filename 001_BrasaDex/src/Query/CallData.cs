/*
 * Holds one call's record as plain mutable properties. Each property is a get/set over its own
 * private field with no checks, so values come back exactly as stored. Nothing in the class ties
 * one property to another.
 */
using System;

namespace BrasaDex.Query
{
    public class CallData
    {
        /// <summary>
        /// Does nothing, so until a property is set, START_TIME is DateTime.MinValue, DURATION is
        /// 0, IS_ABANDONED is false and every string is null.
        /// </summary>
        public CallData()
        {
        }
        private DateTime _START_TIME;
        public DateTime START_TIME
        {
            get { return _START_TIME; }
            set { _START_TIME = value; }
        }
        /// <summary>
        /// Stored as a signed 64-bit number with no unit or range check, so a negative value is
        /// kept as given.
        /// </summary>
        private Int64 _DURATION;
        public Int64 DURATION
        {
            get { return _DURATION; }
            set { _DURATION = value; }
        }
        private string _SCOPE;
        public string SCOPE
        {
            get { return _SCOPE; }
            set { _SCOPE = value; }
        }
        private string _TERMINATOR;
        public string TERMINATOR
        {
            get { return _TERMINATOR; }
            set { _TERMINATOR = value; }
        }
        /// <summary>
        /// Independent of DURATION and TERMINATOR; setting any one of them leaves the others
        /// unchanged.
        /// </summary>
        private bool _IS_ABANDONED;
        public bool IS_ABANDONED
        {
            get { return _IS_ABANDONED; }
            set { _IS_ABANDONED = value; }
        }
        private string _CALLING_NAME;
        public string CALLING_NAME
        {
            get { return _CALLING_NAME; }
            set { _CALLING_NAME = value; }
        }
        private string _CALLING_NUMBER;
        public string CALLING_NUMBER
        {
            get { return _CALLING_NUMBER; }
            set { _CALLING_NUMBER = value; }
        }
        private string _DNIS_NUMBER;
        public string DNIS_NUMBER
        {
            get { return _DNIS_NUMBER; }
            set { _DNIS_NUMBER = value; }
        }
        private string _DNIS_NAME;
        public string DNIS_NAME
        {
            get { return _DNIS_NAME; }
            set { _DNIS_NAME = value; }
        }
    }
}
