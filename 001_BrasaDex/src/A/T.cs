using System;

/// <summary>
/// Second accessor of the assembly's encoded string table (the one VG.A reads). The table is not
/// part of the source, so every lookup fails.
/// </summary>
internal class T
{
    internal static string A(int offset)
    {
        throw new InvalidOperationException("T.A: the encoded string table is not part of the source");
    }
}
