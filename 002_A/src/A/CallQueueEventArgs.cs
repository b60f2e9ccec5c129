using System;
using System.Collections.Generic;

namespace A
{
  /// <summary>
  /// The active call IDs one server reported, raised by FensatixLoggerServer.ActiveCallIdsChanged.
  /// </summary>
  public sealed class CallQueueEventArgs : EventArgs
  {
    public readonly long ServerID;
    public readonly IEnumerable<string> ResponseCallIDs;

    public CallQueueEventArgs(long serverId, IEnumerable<string> responseCallIds)
    {
      ServerID = serverId;
      ResponseCallIDs = responseCallIds;
    }
  }
}
