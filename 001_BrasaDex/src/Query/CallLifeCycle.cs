/*
 * Holds one step of a call's life cycle: a state, its site, its timing, a queue, the source device
 * and the called party, all as plain mutable properties. Each getter returns exactly what its
 * setter last stored, with no conversion or validation. Nothing here refers to CallData, though
 * START_TIME and DURATION have the same types there.
 */
using System;

namespace BrasaDex.Query
{
    public class CallLifeCycle
    {
        /// <summary>
        /// Leaves every field at its default: strings are null, START_TIME is DateTime.MinValue and
        /// DURATION is 0.
        /// </summary>
        public CallLifeCycle()
        {
        }
        /// <summary>
        /// Free text, so no set of allowed states is enforced here.
        /// </summary>
        private string _STATE;
        public string STATE
        {
            get { return _STATE; }
            set { _STATE = value; }
        }
        private string _SITE_NAME;
        public string SITE_NAME
        {
            get { return _SITE_NAME; }
            set { _SITE_NAME = value; }
        }
        private DateTime _START_TIME;
        public DateTime START_TIME
        {
            get { return _START_TIME; }
            set { _START_TIME = value; }
        }
        private Int64 _DURATION;
        public Int64 DURATION
        {
            get { return _DURATION; }
            set { _DURATION = value; }
        }
        private string _QUEUE_NAME;
        public string QUEUE_NAME
        {
            get { return _QUEUE_NAME; }
            set { _QUEUE_NAME = value; }
        }
        private string _SRC_DEVICE;
        public string SRC_DEVICE
        {
            get { return _SRC_DEVICE; }
            set { _SRC_DEVICE = value; }
        }
        private string _SRC_DESCRIPTION;
        public string SRC_DESCRIPTION
        {
            get { return _SRC_DESCRIPTION; }
            set { _SRC_DESCRIPTION = value; }
        }
        private string _CALLED_NAME;
        public string CALLED_NAME
        {
            get { return _CALLED_NAME; }
            set { _CALLED_NAME = value; }
        }
        private string _CALLED_NUMBER;
        public string CALLED_NUMBER
        {
            get { return _CALLED_NUMBER; }
            set { _CALLED_NUMBER = value; }
        }
        /// <summary>
        /// Kept as a string, not parsed, so any characters or an empty value are stored as given.
        /// </summary>
        private string _DTMF;
        public string DTMF
        {
            get { return _DTMF; }
            set { _DTMF = value; }
        }
    }
}
