using System;

namespace A
{
  /// <summary>
  /// The port the phone system now listens on.
  /// </summary>
  public sealed class PortChangedEventArgs : EventArgs
  {
    public long Port { get; set; }
  }
}
