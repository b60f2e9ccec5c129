using System;
using BrasaDex.Objects;

namespace A
{
  /// <summary>
  /// Carries a server's state to the handlers of FensatixLoggerServer.ServerDataChanged. Status is the state object
  /// itself, not a copy, so a handler sees later changes made to it.
  /// </summary>
  public sealed class ServerStateEventArgs : EventArgs
  {
    public readonly ServerState Status;

    public ServerStateEventArgs(ServerState status)
    {
      Status = status;
    }
  }
}
