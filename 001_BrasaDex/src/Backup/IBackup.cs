/*
 * Backup and restore operations, each returning success and a status message.
 */
using System;

namespace BrasaDex.Backup
{
    public interface IBackup
    {
        bool ExecuteBackup(out String message);
        bool ExecuteRestore(String restoreFileName, out String message);
    }
}
