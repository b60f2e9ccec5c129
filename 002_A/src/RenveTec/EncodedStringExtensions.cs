namespace RenveTec
{
  /// <summary>
  /// The hidden-string lookup the service classes call as "key".A(). The encoded string table is
  /// not part of the source, so no lookup yields a string: every lookup returns null.
  /// </summary>
  internal static class EncodedStringExtensions
  {
    internal static string A(this string key)
    {
      return null;
    }
  }
}
