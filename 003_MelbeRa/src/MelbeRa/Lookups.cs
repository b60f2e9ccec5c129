namespace MelbeRa
{
    /// <summary>
    /// Accessor of this part's encoded string table. The table is not part of the source, so
    /// no lookup yields a string: every lookup returns null.
    /// </summary>
    internal sealed class Lookups
    {
        internal static readonly Lookups I = new Lookups();

        internal string A(int offset)
        {
            return null;
        }
    }
}
