namespace A
{
  /// <summary>
  /// Hidden strings of the server monitor (ServerIdString fallbacks, trace categories, the status
  /// change log format). The encoded string table is not part of the source, so no member yields
  /// a string: each returns null.
  /// </summary>
  internal static class Literals
  {
    internal static string A252EaWewfVqw { get { return null; } }
    internal static string bf3K3uquNXRSa { get { return null; } }
    internal static string a232C9iIuZQhk { get { return null; } }
    internal static string WIEvIk1CINLX { get { return null; } }
    internal static string a3kQ7h2YR6nJn { get { return null; } }
  }
}
