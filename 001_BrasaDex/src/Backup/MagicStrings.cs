namespace BrasaDex.Backup
{
    /// <summary>
    /// Fixed values of the backup stream handling.
    /// </summary>
    internal static class MagicStrings
    {
        /// <summary>
        /// Code page (Windows-1252) of the gbak/gfix streams and of the backup file header.
        /// </summary>
        public const int MAGIC_NUMBER_CP1252 = 1252;
    }
}
