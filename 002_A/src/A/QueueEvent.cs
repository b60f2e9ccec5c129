/*
 * Holds one queue event: queue id, time, zone name, sequence number, an event type and its numeric
 * value, with the same shape as AgentEvent minus the user, text and reason fields.
 */
using System;

namespace A
{
  public sealed class QueueEvent
  {
    private long qid;
    private DateTime eventTime;
    private string localTimeZone;
    private long sequenceNumber;
    private string eventType;
    private long eventValue;

    /// <summary>
    /// Copies all six properties. A null argument throws NullReferenceException.
    /// </summary>
    public QueueEvent(QueueEvent other)
    {
      QID = other.QID;
      EVENT_TIME = other.EVENT_TIME;
      LOCAL_TIME_ZONE = other.LOCAL_TIME_ZONE;
      SEQUENCE_NUMBER = other.SEQUENCE_NUMBER;
      EVENT_TYPE = other.EVENT_TYPE;
      EVENT_VALUE = other.EVENT_VALUE;
    }

    public QueueEvent(long qid, DateTime eventTime, string localTimeZone, long sequenceNumber, string eventType, long eventValue)
    {
      QID = qid;
      EVENT_TIME = eventTime;
      LOCAL_TIME_ZONE = localTimeZone;
      SEQUENCE_NUMBER = sequenceNumber;
      EVENT_TYPE = eventType;
      EVENT_VALUE = eventValue;
    }

    /// <summary>
    /// Leaves every property at its default: 0 for ids and value, DateTime.MinValue for the time,
    /// null for strings.
    /// </summary>
    public QueueEvent()
    {
    }

    public long QID { get { return qid; } set { qid = value; } }
    public DateTime EVENT_TIME { get { return eventTime; } set { eventTime = value; } }
    public string LOCAL_TIME_ZONE { get { return localTimeZone; } set { localTimeZone = value; } }
    public long SEQUENCE_NUMBER { get { return sequenceNumber; } set { sequenceNumber = value; } }
    public string EVENT_TYPE { get { return eventType; } set { eventType = value; } }
    public long EVENT_VALUE { get { return eventValue; } set { eventValue = value; } }
  }
}
