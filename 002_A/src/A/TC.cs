using System;

namespace A
{
  /// <summary>
  /// A feature key's expiry as the phone system reports it. ExpirationType is "BASE" or "ACD";
  /// Expiration is read only when ExpirationSet is true.
  /// </summary>
  public sealed class TC : EventArgs
  {
    public string ExpirationType { get; set; }
    public DateTime Expiration { get; set; }
    public bool ExpirationSet { get; set; }
  }
}
