/*
 * Holds one snapshot of a line group: its type, description, line count and which line numbers are
 * in use, stamped with a time, zone name and sequence number.
 */
using System;
using System.Collections.Generic;

namespace A
{
  public sealed class LineEvent
  {
    private string lineType;
    private string description;
    private int lineCount;
    private IEnumerable<int> linesInUse;

    private DateTime eventTime;
    private string localTimeZone;
    private long sequenceNumber;

    /// <summary>
    /// Gives an empty in-use set and the current UTC time, so LINES_IN_USE is never null on a fresh
    /// instance. SEQUENCE_NUMBER is left at 0, and LINE_TYPE and DESCRIPTION at null.
    /// </summary>
    public LineEvent()
    {
      LINES_IN_USE = new HashSet<int>();
      EVENT_TIME = DateTime.UtcNow;
      LOCAL_TIME_ZONE = EncodedStrings.Get(10368);
    }

    public LineEvent(string lineType, string description, int lineCount, DateTime eventTime, string localTimeZone, long sequenceNumber, IEnumerable<int> linesInUse)
    {
      LINE_TYPE = lineType;
      DESCRIPTION = description;
      LINE_COUNT = lineCount;
      // Keeps the caller's collection itself, not a copy, so later changes to it show through
      // here. A null argument is stored as given.
      LINES_IN_USE = linesInUse;
      EVENT_TIME = eventTime;
      LOCAL_TIME_ZONE = localTimeZone;
      SEQUENCE_NUMBER = sequenceNumber;
    }

    public string LINE_TYPE { get { return lineType; } set { lineType = value; } }
    public string DESCRIPTION { get { return description; } set { description = value; } }
    public int LINE_COUNT { get { return lineCount; } set { lineCount = value; } }
    public IEnumerable<int> LINES_IN_USE { get { return linesInUse; } set { linesInUse = value; } }
    public DateTime EVENT_TIME { get { return eventTime; } set { eventTime = value; } }
    public string LOCAL_TIME_ZONE { get { return localTimeZone; } set { localTimeZone = value; } }
    public long SEQUENCE_NUMBER { get { return sequenceNumber; } set { sequenceNumber = value; } }
  }
}
