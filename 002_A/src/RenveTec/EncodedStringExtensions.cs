namespace RenveTec
{
  using System;

  /// <summary>
  /// The hidden-string lookup the service classes call as "key".A(). The encoded string table is
  /// not part of the source, so every lookup throws.
  /// </summary>
  internal static class EncodedStringExtensions
  {
    internal static string A(this string key)
    {
      throw new InvalidOperationException("string.A(): the encoded string table is not part of the source");
    }
  }
}
