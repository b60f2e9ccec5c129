namespace Fensatix.Utilities
{
  public static class StringExtensions
  {
    /// <summary>
    /// string.Format with the format as the receiver: "Read {0} queues.".FormatWith(3).
    /// </summary>
    public static string FormatWith(this string format, params object[] args)
    {
      return string.Format(format, args);
    }
  }
}
