/*
 * Collects the live state of one queue on one server: its id and description, yellow and red
 * limits for depth and wait, the current depth, and the agent events tied to it.
 */
using System.Collections.Generic;

namespace A
{
  public sealed class QueueRealtimeInfo
  {
    private long serverId;
    private long qid;
    private string description;

    private long depthThresholdYellow;
    private long depthThresholdRed;
    private long waitThresholdYellow;
    private long waitThresholdRed;
    private long queueDepth;
    /// <summary>
    /// AgentEvent does not override Equals or GetHashCode, so this set tells items apart by
    /// reference. Two events with identical fields are both kept.
    /// </summary>
    private HashSet<AgentEvent> agentInfo;

    public QueueRealtimeInfo()
    {
      // Starts empty so agents can be added at once, though the setter can still replace it or set
      // it to null.
      AgentInfo = new HashSet<AgentEvent>();
    }

    public long FENSATIX_SERVER_ID { get { return serverId; } set { serverId = value; } }
    public long QID { get { return qid; } set { qid = value; } }
    public string DESCRIPTION { get { return description; } set { description = value; } }
    public long DEPTH_THRESHOLD_YELLOW { get { return depthThresholdYellow; } set { depthThresholdYellow = value; } }
    public long DEPTH_THRESHOLD_RED { get { return depthThresholdRed; } set { depthThresholdRed = value; } }
    public long WAIT_THRESHOLD_YELLOW { get { return waitThresholdYellow; } set { waitThresholdYellow = value; } }
    public long WAIT_THRESHOLD_RED { get { return waitThresholdRed; } set { waitThresholdRed = value; } }
    public long QueueDepth { get { return queueDepth; } set { queueDepth = value; } }
    public HashSet<AgentEvent> AgentInfo { get { return agentInfo; } set { agentInfo = value; } }
  }
}
