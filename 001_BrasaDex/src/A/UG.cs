namespace A
{
    using System;
    using System.IO;

    /// <summary>
    /// Decoder of the assembly's encoded embedded resources. The encoding is not part of the
    /// source, so every call fails.
    /// </summary>
    internal class UG
    {
        internal static byte[] GetRawBytes(long key, Stream stream)
        {
            throw new InvalidOperationException("UG.GetRawBytes: the encoded string table is not part of the source");
        }
    }
}
