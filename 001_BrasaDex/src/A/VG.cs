namespace A
{
    /// <summary>
    /// Accessor of the assembly's encoded string table. The table is not part of the source, so
    /// no lookup yields a string: every lookup returns null.
    /// </summary>
    internal class VG
    {
        internal static string A(int offset)
        {
            return null;
        }
    }
}
