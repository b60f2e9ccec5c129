using System;

namespace MelbeRa
{
    /// <summary>
    /// Accessor of this part's encoded string table. The table is not part of the source, so
    /// every lookup throws.
    /// </summary>
    internal sealed class Lookups
    {
        internal static readonly Lookups I = new Lookups();

        internal string A(int offset)
        {
            throw new InvalidOperationException("Lookups: the encoded string table is not part of the source");
        }
    }
}
