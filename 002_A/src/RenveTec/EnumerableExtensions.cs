/*
 * Adds AppendItems, which lazily yields the source sequence followed by the extra items, through
 * Enumerable.Concat.
 */
namespace RenveTec
{
  using System.Collections.Generic;
  using System.Linq;
  using System.Security.Cryptography;

  public static class EnumerableExtensions
  {
    public static IEnumerable<T> AppendItems<T>(this IEnumerable<T> items, params T[] more)
    {
      return items.Concat(more);
    }
  }
}
