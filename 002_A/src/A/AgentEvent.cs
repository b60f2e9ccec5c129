/*
 * Holds one agent event record: who it concerns (user name and queue id), when it happened (time,
 * zone name and sequence number), and what happened (an event type with either a numeric value or
 * a text, plus an optional reason). The two field constructors differ only in whether they fill
 * the text or the value. The copy constructor duplicates every property.
 */
using System;

namespace A
{
  public sealed class AgentEvent
  {
    private string userName;
    private long qid;
    private DateTime eventTime;
    private string localTimeZone;
    private long sequenceNumber;

    private string eventType;
    private long eventValue;

    private string eventText;
    private string reason;

    /// <summary>
    /// Copies all nine properties, including REASON. The strings are shared rather than cloned,
    /// which is harmless because strings are immutable. A null argument throws
    /// NullReferenceException on the first read.
    /// </summary>
    public AgentEvent(AgentEvent other)
    {
      USER_NAME = other.USER_NAME;
      QID = other.QID;
      EVENT_TIME = other.EVENT_TIME;
      LOCAL_TIME_ZONE = other.LOCAL_TIME_ZONE;
      SEQUENCE_NUMBER = other.SEQUENCE_NUMBER;
      EVENT_TYPE = other.EVENT_TYPE;
      EVENT_VALUE = other.EVENT_VALUE;
      EVENT_TEXT = other.EVENT_TEXT;
      REASON = other.REASON;
    }

    /// <summary>
    /// Text form: EVENT_VALUE stays 0 and REASON stays null, so a zero value here cannot be told
    /// apart from an unset one by EVENT_VALUE alone.
    /// </summary>
    public AgentEvent(string userName, long qid, DateTime eventTime, string localTimeZone, long sequenceNumber, string eventType, string eventText)
    {
      USER_NAME = userName;
      QID = qid;
      EVENT_TIME = eventTime;
      LOCAL_TIME_ZONE = localTimeZone;
      SEQUENCE_NUMBER = sequenceNumber;
      EVENT_TYPE = eventType;
      EVENT_TEXT = eventText;
    }

    /// <summary>
    /// Numeric form: EVENT_TEXT and REASON stay null.
    /// </summary>
    public AgentEvent(string userName, long qid, DateTime eventTime, string localTimeZone, long sequenceNumber, string eventType, long eventValue)
    {
      USER_NAME = userName;
      QID = qid;
      EVENT_TIME = eventTime;
      LOCAL_TIME_ZONE = localTimeZone;
      SEQUENCE_NUMBER = sequenceNumber;
      EVENT_TYPE = eventType;
      EVENT_VALUE = eventValue;
    }

    public AgentEvent()
    {
    }

    public string USER_NAME { get { return userName; } set { userName = value; } }
    public long QID { get { return qid; } set { qid = value; } }
    public DateTime EVENT_TIME { get { return eventTime; } set { eventTime = value; } }
    public string LOCAL_TIME_ZONE { get { return localTimeZone; } set { localTimeZone = value; } }
    public long SEQUENCE_NUMBER { get { return sequenceNumber; } set { sequenceNumber = value; } }
    public string EVENT_TYPE { get { return eventType; } set { eventType = value; } }
    public long EVENT_VALUE { get { return eventValue; } set { eventValue = value; } }
    public string EVENT_TEXT { get { return eventText; } set { eventText = value; } }
    public string REASON { get { return reason; } set { reason = value; } }
  }
}
