using System;

namespace A
{
  /// <summary>
  /// Hidden strings of the server monitor (ServerIdString fallbacks, trace categories, the status
  /// change log format). The encoded string table is not part of the source, so every member
  /// throws.
  /// </summary>
  internal static class Literals
  {
    internal static string A252EaWewfVqw { get { throw Missing(); } }
    internal static string bf3K3uquNXRSa { get { throw Missing(); } }
    internal static string a232C9iIuZQhk { get { throw Missing(); } }
    internal static string WIEvIk1CINLX { get { throw Missing(); } }
    internal static string a3kQ7h2YR6nJn { get { throw Missing(); } }

    private static Exception Missing()
    {
      return new InvalidOperationException("Literals: the encoded string table is not part of the source");
    }
  }
}
