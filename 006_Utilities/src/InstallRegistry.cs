/*
 * Reads three install locations from string values under one machine-wide registry key.
 * Registry.GetValue returns the null default when the key or value is absent, so callers get null
 * and must handle it. A value stored with a non-string type makes the cast throw.
 */
using Microsoft.Win32;

namespace Utilities
{
    internal static class InstallRegistry
    {
        private const string BackupValueName = "BackupLocation";
        private const string DataValueName = "DataLocation";
        private const string InstallValueName = "InstallLocation";
        private const string RegistryKey = "HKEY_LOCAL_MACHINE\\Software\\Fensatix\\View";

        public static string BackupPath
        {
            get
            {
                return (string)Registry.GetValue(RegistryKey, BackupValueName, null);
            }
        }

        public static string DataPath
        {
            get
            {
                return (string)Registry.GetValue(RegistryKey, DataValueName, null);
            }
        }

        public static string InstallPath
        {
            get
            {
                return (string)Registry.GetValue(RegistryKey, InstallValueName, null);
            }
        }
    }
}
