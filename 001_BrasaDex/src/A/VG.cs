namespace A
{
    using System;

    /// <summary>
    /// Accessor of the assembly's encoded string table. The table is not part of the source, so
    /// every lookup fails.
    /// </summary>
    internal class VG
    {
        internal static string A(int offset)
        {
            throw new InvalidOperationException("VG.A: the encoded string table is not part of the source");
        }
    }
}
