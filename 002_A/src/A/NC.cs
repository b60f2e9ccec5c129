using System;

namespace A
{
  /// <summary>
  /// The phone system reports that it started: InitialStart tells a first start from a reboot,
  /// and ServerTicket is the ticket it now expects, which ConfigChanged says must replace the
  /// stored one.
  /// </summary>
  public sealed class NC : EventArgs
  {
    public bool InitialStart { get; set; }
    public bool ConfigChanged { get; set; }
    public string ServerTicket { get; set; }
  }
}
