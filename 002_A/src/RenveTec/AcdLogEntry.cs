/*
 * Holds one call record as a set of settable properties and renders it as a single line for
 * logging. Five values sit in explicit backing fields and the rest are auto-properties. Nothing is
 * validated, so each property holds whatever a caller assigns. The string form lists every
 * property in a fixed order, separated by '¦'. Unset text shows as blank, and unset nullable
 * numbers or flags show as (null).
 */
#region

using System;
using MelbeRa;
using BrasaDex;

#endregion

namespace RenveTec
{
    public sealed class AcdLogEntry
    {
        private string _callID;
        private long _seqNr;
        private DateTime _startTime;
        private string _timeZone;
        private long _serverID;

        /// <summary>
        /// ABANDONED starts as false rather than null, so a new entry prints False for it until a
        /// caller changes it; the other nullable properties start unset.
        /// </summary>
        public AcdLogEntry()
        {
            ABANDONED = false;
        }

        public string CALL_ID
        {
            get { return _callID; }
            set { _callID = value; }
        }

        public long ServerID
        {
            get { return _serverID; }
            set { _serverID = value; }
        }

        /// <summary>
        /// Unset, this is default(DateTime), which is DateTime.MinValue, and ServerID and
        /// SEQUENCE_NUMBER are 0; ToString prints these values as they are, with no placeholder.
        /// </summary>
        public DateTime START_TIME
        {
            get { return _startTime; }
            set { _startTime = value; }
        }

        public string TIME_ZONE
        {
            get { return _timeZone; }
            set { _timeZone = value; }
        }

        public long SEQUENCE_NUMBER
        {
            get { return _seqNr; }
            set { _seqNr = value; }
        }

        public string STATE { get; set; }
        public string SRC_DEVICE { get; set; }
        public string SRC_DESCRIPTION { get; set; }
        public string CALLING_NAME { get; set; }
        public string CALLING_NUMBER { get; set; }
        public string CALLING_USER { get; set; }
        public string DST_DEVICE { get; set; }
        public string DST_DESCRIPTION { get; set; }
        public string CALLED_NAME { get; set; }
        public string CALLED_NUMBER { get; set; }
        public string CALLED_USER { get; set; }
        public string PIN { get; set; }
        public string DTMF { get; set; }
        public string TERMINATOR { get; set; }
        public string SCOPE { get; set; }
        public string DNIS_NAME { get; set; }
        public string DNIS_NUMBER { get; set; }
        /// <summary>
        /// These four nullable members are the only ones whose missing value appears as the literal
        /// (null) in ToString.
        /// </summary>
        public long? QID { get; set; }
        public long? CONFERENCE_ID { get; set; }
        public bool? ABANDONED { get; set; }
        public bool? IS_MS_OWNER { get; set; }

        /// <summary>
        /// Placeholders 0 to 25 match the arguments below one-to-one and in order. A placeholder
        /// whose index has no argument makes string.Format throw FormatException, while an extra
        /// argument with no placeholder is silently left out.
        /// </summary>
        public override string ToString()
        {
            // Null and empty strings both print as nothing, so a null CALL_ID gives 'callID= ¦'; a
            // nullable with a value prints its ToString, so QID 7 gives 'qID=7' and an unset QID
            // gives 'qID=(null)'.
            return string.Format(
                "<AcdLogEntry callID={0} ¦ serverID={1} ¦ startTime={2} ¦ timeZone={3} ¦ SeqNr={4} ¦ state={5} ¦ " +
                "srcDevice={6} ¦ srcDescr={7} ¦ callingName={8} ¦ callingNr={9} ¦ callingUser={10} ¦ " +
                "dstDevice={11} ¦ dstDescr={12} ¦ calledName={13} ¦ calledNr={14} ¦ calledUser={15} ¦ " +
                "pin={16} ¦ dtmf={17} ¦ term={18} ¦ scope={19} ¦ dnisDescr={20} ¦ dnis={21} ¦ qID={22} ¦ confID={23} ¦ " +
                "abdn{24} ¦ isOwner{25}>",
                string.IsNullOrEmpty(CALL_ID) ? "" : CALL_ID,
                ServerID,
                START_TIME,
                string.IsNullOrEmpty(TIME_ZONE) ? "" : TIME_ZONE,
                SEQUENCE_NUMBER,
                string.IsNullOrEmpty(STATE) ? "" : STATE,
                string.IsNullOrEmpty(SRC_DEVICE) ? "" : SRC_DEVICE,
                string.IsNullOrEmpty(SRC_DESCRIPTION) ? "" : SRC_DESCRIPTION,
                string.IsNullOrEmpty(CALLING_NAME) ? "" : CALLING_NAME,
                string.IsNullOrEmpty(CALLING_NUMBER) ? "" : CALLING_NUMBER,
                string.IsNullOrEmpty(CALLING_USER) ? "" : CALLING_USER,
                string.IsNullOrEmpty(DST_DEVICE) ? "" : DST_DEVICE,
                string.IsNullOrEmpty(DST_DESCRIPTION) ? "" : DST_DESCRIPTION,
                string.IsNullOrEmpty(CALLED_NAME) ? "" : CALLED_NAME,
                string.IsNullOrEmpty(CALLED_NUMBER) ? "" : CALLED_NUMBER,
                string.IsNullOrEmpty(CALLED_USER) ? "" : CALLED_USER,
                string.IsNullOrEmpty(PIN) ? "" : PIN,
                string.IsNullOrEmpty(DTMF) ? "" : DTMF,
                string.IsNullOrEmpty(TERMINATOR) ? "" : TERMINATOR,
                string.IsNullOrEmpty(SCOPE) ? "" : SCOPE,
                string.IsNullOrEmpty(DNIS_NAME) ? "" : DNIS_NAME,
                string.IsNullOrEmpty(DNIS_NUMBER) ? "" : DNIS_NUMBER,
                QID.HasValue ? QID.Value.ToString() : "(null)",
                CONFERENCE_ID.HasValue ? CONFERENCE_ID.Value.ToString() : "(null)",
                ABANDONED.HasValue ? ABANDONED.Value.ToString() : "(null)",
                IS_MS_OWNER.HasValue ? IS_MS_OWNER.Value.ToString() : "(null)");
        }
    }
}
