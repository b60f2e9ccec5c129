using System;

namespace A
{
  /// <summary>
  /// The port the phone system now listens on.
  /// </summary>
  public sealed class UC : EventArgs
  {
    public long Port { get; set; }
  }
}
