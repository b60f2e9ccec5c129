/// <summary>
/// Second accessor of the assembly's encoded string table (the one VG.A reads). The table is not
/// part of the source, so no lookup yields a string: every lookup returns null.
/// </summary>
internal class T
{
    internal static string A(int offset)
    {
        return null;
    }
}
