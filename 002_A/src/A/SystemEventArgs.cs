/*
 * Defines the event-argument types for each kind of notification: calls, agent and queue events,
 * connection status, realtime queue snapshots, system and site info, user changes, line events,
 * messages, sequence numbers, history start times and string lists. Most wrap their payload in
 * readonly fields that are set once by the constructor. CallEventArgs and HistoryStartEventArgs
 * also expose settable properties for values filled in after construction. Collections are stored
 * as passed, not copied.
 */
using System;
using System.Collections.Generic;

using BrasaDex;

namespace A
{
  public sealed class CallEventArgs : EventArgs
  {
    public readonly RenveTec.AcdLogEntry Call;
    public readonly long ServerId;
    public readonly bool IsHistory;

    /// <summary>
    /// Unlike the readonly fields above, these start null and can only be filled in through the
    /// Queue, CallingUser and CalledUser setters.
    /// </summary>
    BrasaDex.QUEUE queue;
    FENSATIX_USER callingUser;

    FENSATIX_USER calledUser;

    public CallEventArgs(RenveTec.AcdLogEntry call, long serverId, bool isHistory)
    {
      Call = call;
      ServerId = serverId;
      IsHistory = isHistory;
    }

    public QUEUE Queue { get { return queue; } set { queue = value; } }
    public FENSATIX_USER CallingUser { get { return callingUser; } set { callingUser = value; } }
    public FENSATIX_USER CalledUser { get { return calledUser; } set { calledUser = value; } }
  }

  public sealed class AgentEventsEventArgs : EventArgs
  {
    public readonly IEnumerable<AgentEvent> Events;
    public readonly bool IsHistory;

    public readonly string UserName;
    public readonly long Qid;

    public readonly DateTime EventTime;
    public readonly string LocalTimeZone;
    public readonly long SequenceNumber;

    /// <summary>
    /// Full form: ties the batch to one user, queue, time, zone and sequence number.
    /// </summary>
    public AgentEventsEventArgs(IEnumerable<AgentEvent> events, bool isHistory, string userName, long qid, DateTime eventTime, string localTimeZone, long sequenceNumber)
    {
      Events = events;
      IsHistory = isHistory;
      UserName = userName;
      Qid = qid;
      EventTime = eventTime;
      LocalTimeZone = localTimeZone;
      SequenceNumber = sequenceNumber;
    }

    /// <summary>
    /// Batch form with no single source: Qid and SequenceNumber are -1, EventTime is
    /// DateTime.MinValue, and UserName and LocalTimeZone are null. Handlers should test for these
    /// markers before using the fields.
    /// </summary>
    public AgentEventsEventArgs(IEnumerable<AgentEvent> events, bool isHistory)
    {
      Events = events;
      IsHistory = isHistory;
      UserName = null;
      Qid = -1;
      EventTime = DateTime.MinValue;
      LocalTimeZone = null;
      SequenceNumber = -1;
    }
  }

  public sealed class QueueEventsEventArgs : EventArgs
  {
    public readonly IEnumerable<QueueEvent> Events;
    public readonly bool IsHistory;

    public readonly long Qid;
    public readonly DateTime EventTime;

    public readonly string LocalTimeZone;
    public readonly long SequenceNumber;

    public QueueEventsEventArgs(IEnumerable<QueueEvent> events, bool isHistory, long qid, DateTime eventTime, string localTimeZone, long sequenceNumber)
    {
      Events = events;
      IsHistory = isHistory;
      Qid = qid;
      EventTime = eventTime;
      LocalTimeZone = localTimeZone;
      SequenceNumber = sequenceNumber;
    }

    /// <summary>
    /// As in AgentEventsEventArgs, -1, DateTime.MinValue and null mark the fields this form leaves
    /// unset.
    /// </summary>
    public QueueEventsEventArgs(IEnumerable<QueueEvent> events, bool isHistory)
    {
      Events = events;
      IsHistory = isHistory;
      Qid = -1;
      EventTime = DateTime.MinValue;
      LocalTimeZone = null;
      SequenceNumber = -1;
    }
  }

  public sealed class ConnectionEventArgs : EventArgs
  {
    public readonly bool Connected;
    public readonly string Message;
    public readonly bool WillRetry;

    public ConnectionEventArgs(bool connected, string message, bool willRetry)
    {
      Connected = connected;
      Message = message;
      WillRetry = willRetry;
    }
  }

  public sealed class RealtimeEventArgs : EventArgs
  {
    /// <summary>
    /// Queues is stored as passed, so a handler sees any later changes made to the same collection.
    /// </summary>
    public readonly IEnumerable<QueueRealtimeInfo> Queues;

    public RealtimeEventArgs(IEnumerable<QueueRealtimeInfo> queues)
    {
      Queues = queues;
    }
  }

  public sealed class SystemShowEventArgs : EventArgs
  {
    public readonly SystemInfo Info;

    public SystemShowEventArgs(SystemInfo info)
    {
      Info = info;
    }
  }

  public sealed class SitesEventArgs : EventArgs
  {
    public readonly IEnumerable<SiteInfo> Sites;
    public readonly string ServerName;

    public SitesEventArgs(IEnumerable<SiteInfo> sites, string serverName)
    {
      Sites = sites;
      ServerName = serverName;
    }
  }

  public sealed class UsersEventArgs : EventArgs
  {
    /// <summary>
    /// The four collections are independent references. AllUsers is stored as passed and is not
    /// built from the other three here.
    /// </summary>
    public readonly IEnumerable<UserInfo> AddedUsers;
    public readonly IEnumerable<UserInfo> RemovedUsers;
    public readonly IEnumerable<UserInfo> ChangedUsers;
    public readonly IEnumerable<UserInfo> AllUsers;

    public UsersEventArgs(IEnumerable<UserInfo> addedUsers, IEnumerable<UserInfo> removedUsers, IEnumerable<UserInfo> changedUsers, IEnumerable<UserInfo> allUsers)
    {
      AddedUsers = addedUsers;
      RemovedUsers = removedUsers;
      ChangedUsers = changedUsers;
      AllUsers = allUsers;
    }
  }

  public sealed class LinesEventArgs : EventArgs
  {
    /// <summary>
    /// Follows the same batch-plus-IsHistory pattern as the agent and queue arguments, but without
    /// per-source fields or a short constructor variant.
    /// </summary>
    public readonly IEnumerable<LineEvent> Lines;
    public readonly bool IsHistory;

    public LinesEventArgs(IEnumerable<LineEvent> lines, bool isHistory)
    {
      Lines = lines;
      IsHistory = isHistory;
    }
  }

  public sealed class MessageEventArgs : EventArgs
  {
    public readonly string Message;
    public readonly bool IsError;
    /// <summary>
    /// Time comes from the caller rather than being stamped here, so it reflects whatever clock the
    /// sender used.
    /// </summary>
    public readonly DateTime Time;

    public MessageEventArgs(string message, bool isError, DateTime time)
    {
      Message = message;
      IsError = isError;
      Time = time;
    }
  }

  public sealed class SequenceEventArgs : EventArgs
  {
    /// <summary>
    /// Int64 is the same type as the long used for sequence numbers elsewhere.
    /// </summary>
    public readonly Int64 SequenceNumber;
    public readonly DateTime Time;

    public SequenceEventArgs(Int64 sequenceNumber, DateTime time)
    {
      SequenceNumber = sequenceNumber;
      Time = time;
    }
  }

  public sealed class HistoryStartEventArgs : EventArgs
  {
    DateTime callHistoryStart, queueHistoryStart, agentHistoryStart, lineHistoryStart;

    /// <summary>
    /// All four start at DateTime.MinValue. That value stays in place for any history kind whose
    /// start time is never set.
    /// </summary>
    public HistoryStartEventArgs()
    {
      CallHistoryStartTime = DateTime.MinValue;
      QueueHistoryStartTime = DateTime.MinValue;
      AgentHistoryStartTime = DateTime.MinValue;
      LineHistoryStartTime = DateTime.MinValue;
    }

    public DateTime CallHistoryStartTime { get { return callHistoryStart; } set { callHistoryStart = value; } }
    public DateTime QueueHistoryStartTime { get { return queueHistoryStart; } set { queueHistoryStart = value; } }
    public DateTime AgentHistoryStartTime { get { return agentHistoryStart; } set { agentHistoryStart = value; } }
    public DateTime LineHistoryStartTime { get { return lineHistoryStart; } set { lineHistoryStart = value; } }
  }

  public sealed class StringListEventArgs : EventArgs
  {
    public readonly IEnumerable<string> Values;

    public StringListEventArgs(IEnumerable<string> values)
    {
      Values = values;
    }
  }
}
