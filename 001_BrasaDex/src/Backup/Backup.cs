/*
 * Backs up and restores the Firebird database by running gbak and gfix as child processes and
 * streaming data through an encrypted file. The constructor resolves the backup directory and tool
 * paths from app settings and nulls any that are unusable; CanAccessDatapath turns those nulls
 * into messages before either operation starts. Both operations take credentials and
 * server/catalog from the entity connection string and derive the cipher key through
 * GetBackupPassword. A plaintext FileBackupHeader comes before the encrypted body, and restore
 * reads it back to choose the key. Restore also enters restore mode, shuts the database down and
 * migrates afterwards.
 */
using MelbeRa;
using IxlaVan.Backup.Encryption;
using BrasaDex.DataAccess;
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BrasaDex.Backup
{
    /// <summary>
    /// Each call of ExecuteBackup or ExecuteRestore is independent; the only state they share is
    /// the set of paths fixed in the constructor.
    /// </summary>
    public class Backup : IBackup
    {
        private const String className = "Backup";

        /// <summary>
        /// Joins BackupPath and the generated file name.
        /// </summary>
        private static readonly String PATH_SEPARATOR = Path.DirectorySeparatorChar.ToString();

        /// <summary>
        /// Public app-settings key naming the backup directory, read once in the constructor.
        /// </summary>
        public static readonly String BACKUP_PATH = "backupPath";
        private static readonly String DEFAULT_BACKUP_PATH = "";

        private static readonly String GBAK_BIN = "GBakBin";
        /// <summary>
        /// Used when the GBakBin setting is missing or unreadable; the constructor nulls
        /// GBakBinPath if this file does not exist.
        /// </summary>
        private static readonly String DEFAULT_GBAK_BIN_PATH = "C:\\Program Files (x86)\\Firebird\\Firebird_2_5\\bin\\gbak.exe";
        /// <summary>
        /// Also used when the configured gbak path does not contain the lowercase text gbak.
        /// </summary>
        private static readonly String DEFAULT_GFIX_BIN_PATH = "C:\\Program Files (x86)\\Firebird\\Firebird_2_5\\bin\\gfix.exe";

        /// <summary>
        /// Lowercase prefixes matched against each trimmed connection-string setting in
        /// ExtractFromConnectionString.
        /// </summary>
        private static readonly String CONN_USER_ID = "user id";
        private static readonly String CONN_PASSWORD = "password";
        private static readonly String CONN_INITIAL_CATALOG = "initial catalog";
        private static readonly String CONN_DATABASE = "database";
        private static readonly String CONN_DATA_SOURCE = "data source";

        public static readonly String BACKUP_FILE_NAME_DATE_FMT = "yyyyMMdd-HHmm";
        /// <summary>
        /// Produces names like BrasaDex.&lt;yyyyMMdd-HHmm&gt;.fbk. The timestamp has minute
        /// resolution, so two backups started in the same minute get the same name, and
        /// FileMode.Create lets the later one overwrite the earlier.
        /// </summary>
        private static readonly String BACKUP_FILE_NAME_FMT = "BrasaDex.{0:" + BACKUP_FILE_NAME_DATE_FMT + "}.fbk";

        /// <summary>
        /// Null after construction when the directory could not be created, which makes
        /// CanAccessDatapath refuse both operations.
        /// </summary>
        private String BackupPath { get; set; }
        /// <summary>
        /// Null after construction when the file does not exist.
        /// </summary>
        private String GBakBinPath { get; set; }
        /// <summary>
        /// Derived from the gbak path or defaulted; used by ExecuteRestore for the shutdown and
        /// online steps.
        /// </summary>
        private String GFixBinPath { get; set; }

        /// <summary>
        /// Configuration exceptions are absorbed here, so bad settings do not stop construction;
        /// problems are recorded as null properties for CanAccessDatapath to report later.
        /// </summary>
        public Backup()
        {
            try
            {
                // AppSettings returns null for a missing key, which the null check below handles
                // the same way as the exception.
                BackupPath = ConfigurationManager.AppSettings[BACKUP_PATH];
            }
            catch (ConfigurationErrorsException) // Absorb it. Check it in the next if statement
            {
                BackupPath = DEFAULT_BACKUP_PATH;
            }
            if (BackupPath == null)
            {
                BackupPath = DEFAULT_BACKUP_PATH;
            }

            try
            {
                GBakBinPath = ConfigurationManager.AppSettings[GBAK_BIN];
                if (GBakBinPath != null)
                {
                    // The replace is case-sensitive and changes every occurrence.
                    // D:\fb\bin\gbak.exe becomes D:\fb\bin\gfix.exe, but D:\FB\GBAK.EXE is
                    // unchanged and so falls to the default below.
                    GFixBinPath = GBakBinPath.Replace("gbak", "gfix");
                    if (GFixBinPath == GBakBinPath) // If gbak is lower or upper case, this will fail. Then be prepared to assume that BOTH executables are in the default location
                    {
                        GFixBinPath = DEFAULT_GFIX_BIN_PATH;
                    }
                }
                else
                {
                    // While the config specifies this parameter, it may not be populated
                    GBakBinPath = DEFAULT_GBAK_BIN_PATH;
                    GFixBinPath = DEFAULT_GFIX_BIN_PATH;
                }
            }
            catch (ConfigurationErrorsException) // Absorb it. Check it in the next if statement
            {
                GBakBinPath = DEFAULT_GBAK_BIN_PATH;
                GFixBinPath = DEFAULT_GFIX_BIN_PATH;
            }

            // BackupPath specified or it defaults to blank, so it must now be a fully qualified path, and it must exist
            if (!Directory.Exists(BackupPath))
            {
                try
                {
                    // CreateDirectory also creates missing parent directories; any failure leaves
                    // BackupPath null.
                    Directory.CreateDirectory(BackupPath);
                }
                catch // assume that the directory could not be created, because of permissions or whatever...
                {
                    BackupPath = null;
                }
            }

            // Executable must be valid, since our default path is NOT the path of the executable calling us
            if (!File.Exists(GBakBinPath))
            {
                GBakBinPath = null;
            }
        }

        /// <summary>
        /// Parses the connection string of a new FBEntities context. It splits on ';', matches each
        /// setting by its lowercase trimmed prefix, and keeps the text after the first '=' as the
        /// value. A setting without '=' makes IndexOf return -1, so the whole setting becomes the
        /// value. Both initial catalog and database fill the same output, so whichever comes later
        /// in the string wins. db comes from the connection's Database property rather than from
        /// parsing, and any output not found stays null.
        /// </summary>
        private void ExtractFromConnectionString(out String user, out String psd, out String database, out String dataSource, out String db)
        {
            user = null;
            psd = null;
            database = null;
            dataSource = null;
            db = null;

            using (FBEntities entities = UnitTestAware.FBEntities())
            {
                String cstr = entities.Database.Connection.ConnectionString;
                String[] parms = cstr.Split(';');

                foreach (String setting in parms)
                {
                    if (setting.ToLower().Trim().StartsWith(CONN_USER_ID))
                    {
                        user = setting.Substring(setting.IndexOf('=') + 1);
                    }
                    else if (setting.ToLower().Trim().StartsWith(CONN_PASSWORD))
                    {
                        psd = setting.Substring(setting.IndexOf('=') + 1);
                    }
                    else if (setting.ToLower().Trim().StartsWith(CONN_INITIAL_CATALOG) || setting.ToLower().Trim().StartsWith(CONN_DATABASE))
                    {   // the db is often the same as initial catalog, sometimes not...
                        database = setting.Substring(setting.IndexOf('=') + 1);
                    }
                    else if (setting.ToLower().Trim().StartsWith(CONN_DATA_SOURCE))
                    {
                        dataSource = setting.Substring(setting.IndexOf('=') + 1);
                    }
                }

                db = entities.Database.Connection.Database;
            }
        }

        /// <summary>
        /// Quotes a value for a Windows-style command line. Backslashes directly before a double
        /// quote are doubled and the quote is escaped, and trailing backslashes are doubled because
        /// the closing quote follows them. For example, a\"b becomes "a\\\"b" and C:\dir\ becomes
        /// "C:\dir\\". Null or empty input returns String.Empty rather than a quoted pair.
        /// </summary>
        private static String QuoteArgument(String value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return String.Empty;
            }
            String escaped = Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
            escaped = Regex.Replace(escaped, "(\\\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// Uses local time, so the name follows the machine clock.
        /// </summary>
        private String GetBackupFileName()
        {
            DateTime now = DateTime.Now;
            return String.Format(BACKUP_FILE_NAME_FMT, now);
        }

        /// <summary>
        /// Returns true with message set to the full path of the new file, or false with error text
        /// appended to message. The key is resolved before gbak starts. The header is written
        /// before the cipher stream, so a restore can read it in plaintext. The file is closed
        /// before a failed one is deleted.
        /// </summary>
        public bool ExecuteBackup(out string message)
        {
            const string methodName = "ExecuteBackup";
            ErrorLog.LogInfo(className, methodName);
            message = String.Empty;

            bool success = true;

            // Stops before any other work if the constructor rejected the gbak path or the backup
            // directory.
            success = CanAccessDatapath(ref message);

            FileStream fs = null;
            Guid pwd = Guid.Empty;
            BackupUniqueKey key = null;
            ProcessStartInfo gBakInfo = null;
            String connuser, connpass, conndb, conndatasource, dbpath;
            String fpath = String.Empty;

            if (success)
            {
                ExtractFromConnectionString(out connuser, out connpass, out conndb, out conndatasource, out dbpath);

                gBakInfo = new ProcessStartInfo();
                gBakInfo.FileName = GBakBinPath;
                // Giving stdout as the target makes gbak write the backup to its standard output,
                // which is read below as raw bytes. The database is addressed as data
                // source:catalog.
                gBakInfo.Arguments = String.Format("-b -g -v -user {0} -password {1} {3}:{2} stdout", 
                    QuoteArgument(connuser), QuoteArgument(connpass), QuoteArgument(conndb), QuoteArgument(conndatasource), QuoteArgument(dbpath));
                // The raw BaseStream is read below, so this encoding matters only for text reads
                // of the stream.
                gBakInfo.StandardOutputEncoding = Encoding.GetEncoding(MagicStrings.MAGIC_NUMBER_CP1252);
                gBakInfo.RedirectStandardOutput = true;
                // Stream redirection requires UseShellExecute to be false.
                gBakInfo.UseShellExecute = false;

                String backupFileName = BackupPath + PATH_SEPARATOR + GetBackupFileName();
                try
                {
                    // FileMode.Create truncates any existing file of the same name.
                    fs = new FileStream(backupFileName, FileMode.Create, FileAccess.Write);
                    ErrorLog.LogInfo(className, "Created backup file " + fs.Name);
                }
                catch (Exception e)
                {
                    ErrorLog.LogError(className, "Failed to create backup file " + backupFileName + ". Error is: " + e.Message);
                    success = false;
                    message = message + "Failed to create backup file. ";
                }

                // Sets pwd, which goes into the header, and key, which drives encryption, from the
                // restore_from config value.
                success = GetBackupPassword(ref message, ref pwd, ref key, ref fpath);
            }

            if (success)
            {
                ErrorLog.LogInfo(className, "Creating encrypted backup");

                // gbak starts only after the key is known, and its stdout is piped straight into
                // the cipher.
                Process BrasaDexBackupProcess = Process.Start(gBakInfo);
                try
                {
                    if (key != null)
                    {
                        ErrorLog.LogInfo(className, "Encrypting with shared secret");

                        // The header stores pwd in plaintext with RequirePassword false and the
                        // current file and DB versions; ExecuteRestore reads it back before
                        // decrypting.
                        Backup.FileBackupHeader fbh = new FileBackupHeader(false, pwd);
                        fbh.WriteHeader(fs);
                        // The encrypted body follows the header directly in fs, so a restore
                        // starts decrypting at the header's end.
                        IxlaVan.Backup.Encryption.RC4.Encrypt(key.Key, BrasaDexBackupProcess.StandardOutput.BaseStream, fs);

                        ErrorLog.LogInfo(className, "Backup completed");
                    }
                    else
                    {
                        ErrorLog.LogError(className, "...Error retrieving password...");
                        // Stops gbak, because its output will no longer be read.
                        BrasaDexBackupProcess.Kill();
                        success = false;
                        message = message + "Failed to complete backup.";
                    }
                }
                catch (Exception e)
                {
                    ErrorLog.LogError(className, ".Error Reading Backup STDOUT: " + e.Message);
                    BrasaDexBackupProcess.Kill();
                    success = false;
                    message = message + "Failed to complete backup.";
                }

                ErrorLog.LogInfo(className, "...Waiting for backup process to exit...");
                // Runs on every path after the process starts, including after Kill, so gbak has
                // ended before the file is closed.
                BrasaDexBackupProcess.WaitForExit();
                ErrorLog.LogInfo(className, "...Backup process has exited...");
            }

            if (fs != null)
            {
                // The file is closed first because an open handle would keep the delete from
                // succeeding.
                fs.Close();

                if (!success)
                {
                    ErrorLog.LogError(className, "Removing partial backup " + fs.Name);
                    File.Delete(fs.Name);
                }
            }

            if (success)
            {
                // On success the message is the bare path of the new backup file.
                message = message + fs.Name;
                ErrorLog.LogInfo(className, "Status: " + message);
            }
            else
            {
                ErrorLog.LogError(className, "Status: " + message);
            }

            return success;
        }

        /// <summary>
        /// Restores the database from an encrypted backup file. It returns true only when the load,
        /// the migration and the exit from restore mode all succeed. The steps run in a set order,
        /// each gated on success: check input and paths, build the gbak and two gfix commands, open
        /// the file, resolve the key, enter restore mode and clear connection pools, shut the
        /// database down, check the header, decrypt into gbak, then migrate and exit restore mode.
        /// dbOffline records whether a shutdown happened; dbResMode records whether restore mode
        /// was entered.
        /// </summary>
        public bool ExecuteRestore(String restoreFileName, out String message)
        {
            const String methodName = "ExecuteRestore";
            ErrorLog.LogInfo(className, methodName);
            message = "";

            bool success = true;

            if (String.IsNullOrEmpty(restoreFileName))
            {
                ErrorLog.LogError(className, "Restore file parameter is empty");
                success = false;
                message = "No database file specified.";
            }

            if (success)
            {
                success = CanAccessDatapath(ref message);
            }

            FileStream fs = null;
            Guid pwd = Guid.Empty;
            BackupUniqueKey key = null;
            ProcessStartInfo gRestInfo = null;
            ProcessStartInfo gFix1Info = null;
            ProcessStartInfo gFix2Info = null;
            String connuser, connpass, conndb, conndatasource, dbpath;
            String fpath = String.Empty;

            if (success)
            {
                ExtractFromConnectionString(out connuser, out connpass, out conndb, out conndatasource, out dbpath);

                gRestInfo = new ProcessStartInfo();
                gRestInfo.FileName = GBakBinPath;
                // -rep replaces the existing database with the data gbak reads from stdin.
                gRestInfo.Arguments = String.Format("-rep -v -user {0} -password {1} stdin {3}:{2}", // NOTE - the backup is read from stdin
                    QuoteArgument(connuser), QuoteArgument(connpass), QuoteArgument(conndb), QuoteArgument(conndatasource), QuoteArgument(dbpath));
                // stdin carries the decrypted backup; stdout and stderr are redirected so they can
                // be drained asynchronously after start.
                gRestInfo.RedirectStandardInput = true;
                gRestInfo.RedirectStandardError = true;
                gRestInfo.RedirectStandardOutput = true;
                // An execution error would be a failed login or incorrect db. We need to keep track of what GBAK outputs
                gRestInfo.StandardErrorEncoding = Encoding.GetEncoding(MagicStrings.MAGIC_NUMBER_CP1252); // looks like UTF8 (the default) is *NOT* right!!!!
                gRestInfo.StandardOutputEncoding = Encoding.GetEncoding(MagicStrings.MAGIC_NUMBER_CP1252); // looks like UTF8 (the default) is *NOT* right!!!!
                gRestInfo.UseShellExecute = false;

                gFix1Info = new ProcessStartInfo();
                gFix1Info.FileName = GFixBinPath;
                // Runs before gbak loads the data; -shut -force 0 asks for an immediate forced
                // shutdown.
                gFix1Info.Arguments = String.Format("-shut -force 0 -user {0} -password {1} {3}:{2}",
                    QuoteArgument(connuser), QuoteArgument(connpass), QuoteArgument(conndb), QuoteArgument(conndatasource), QuoteArgument(dbpath));
                gFix1Info.RedirectStandardOutput = true;
                gFix1Info.RedirectStandardError = true;
                gFix1Info.StandardOutputEncoding = Encoding.GetEncoding(MagicStrings.MAGIC_NUMBER_CP1252); // looks like UTF8 (the default) is *NOT* right!!!!
                gFix1Info.StandardErrorEncoding = Encoding.GetEncoding(MagicStrings.MAGIC_NUMBER_CP1252); // looks like UTF8 (the default) is *NOT* right!!!!
                gFix1Info.UseShellExecute = false;

                gFix2Info = new ProcessStartInfo();
                gFix2Info.FileName = GFixBinPath;
                // Runs only on failure after a completed shutdown, to bring the database back.
                gFix2Info.Arguments = String.Format("-online -user {0} -password {1} {3}:{2}",
                    QuoteArgument(connuser), QuoteArgument(connpass), QuoteArgument(conndb), QuoteArgument(conndatasource), QuoteArgument(dbpath));
                gFix2Info.RedirectStandardOutput = true;
                gFix2Info.RedirectStandardError = true;
                gFix2Info.StandardOutputEncoding = Encoding.GetEncoding(MagicStrings.MAGIC_NUMBER_CP1252); // looks like UTF8 (the default) is *NOT* right!!!!
                gFix2Info.StandardErrorEncoding = Encoding.GetEncoding(MagicStrings.MAGIC_NUMBER_CP1252); // looks like UTF8 (the default) is *NOT* right!!!!
                gFix2Info.UseShellExecute = false;

                try
                {
                    // The file is opened before restore mode is entered, so a missing or
                    // unreadable file fails without touching the database.
                    fs = new FileStream(restoreFileName, FileMode.Open, FileAccess.Read); // Lock the file
                    ErrorLog.LogInfo(className, "Opened restore file " + restoreFileName + " for reading");
                }
                catch (Exception e)
                {
                    ErrorLog.LogError(className, "Failed to open restore file " + restoreFileName + " for reading... error: " + e.Message);
                    success = false;
                    message = message + "Failed to open restore file. ";
                }
            }

            if (success)
            {
                // The key from config is provisional; the header read later can replace it.
                success = GetBackupPassword(ref message, ref pwd, ref key, ref fpath);

                if (!success)
                {
                    message = message + "Failed to decode backup password. ";
                }
            }
            
            bool dbResMode = false;
            if (success)
            {
                ErrorLog.LogInfo(className, "Entering db restore mode");
                // dbResMode lets the code exit restore mode later only if it was actually entered.
                dbResMode = success = UnitTestAware.EnterDbRestoreMode();
                if (!success)
                {
                    ErrorLog.LogError(className, "...Failed to enter DB restore mode...");
                    message = message + "Failed to complete restore. ";
                }
            }

            if (success)
            {
                if (dbResMode)
                {
                    // Drops pooled Firebird connections so this process keeps no open attachments
                    // while the database is shut down and replaced.
                    FbConnection.ClearAllPools();
                }
            }
            bool dbOffline = false;

            if (success)
            {
                Process fixProcess = null;
                Process shutdownProcess = null;
                try
                {
                    // So far so good. Try shutting down the database now.
                    ErrorLog.LogInfo(className, "Shutting down database");
                    shutdownProcess = Process.Start(gFix1Info);
                    shutdownProcess.WaitForExit();

                    ErrorLog.LogInfo(className, "Checking db shutdown results");
                    String error = shutdownProcess.StandardError.ReadToEnd();
                    // Any stderr text fails the shutdown unless it begins with gfix -shut,
                    // compared in lowercase, which is treated as noise. An empty stderr counts as
                    // success.
                    if (!String.IsNullOrEmpty(error) && !error.ToLower().StartsWith("gfix -shut"))
                    {
                        success = false;
                        message = message + "\r\n" + "Failed to shutdown the database: " + error + "\r\n"; // gfix -shut can't lock out non-SYSDBA users, and will be noise anyway. Ignore it...
                    }
                    else
                    {
                        // Set before the header check, so any later failure triggers the gfix
                        // -online attempt.
                        dbOffline = success = true;
                    }

                    if (success)
                    {
                        ErrorLog.LogInfo(className, "Prepared to restore file " + fs.Name);

                        // Reads the header from offset 0 and leaves fs positioned just after it,
                        // where the encrypted body begins.
                        Backup.FileBackupHeader fbh = new FileBackupHeader(fs);
                        // Accepts DBVersion 0, which covers the short header layout, and any value
                        // from 1 up to AUTO_MIGRATION_VERSION. For example, 23 passes and 24 is
                        // rejected.
                        if (fbh.DBVersion == FileBackupHeader.Version 
                            || (fbh.DBVersion > FileBackupHeader.Version && fbh.DBVersion <= FileBackupHeader.AUTO_MIGRATION_VERSION))
                        {
                            // Reset the key in case the header changed from the last validation above.
                            if (pwd != fbh.Unique)
                            {
                                // The header's Unique takes precedence over the config value, so
                                // the key always matches the file being read.
                                pwd = fbh.Unique;
                                key = new BackupUniqueKey(pwd);
                            }

                            ErrorLog.LogInfo(className, "Starting GBak");
                            fixProcess = Process.Start(gRestInfo);
                            // Asynchronous reads drain stdout and stderr so gbak cannot stall on
                            // full output pipes while stdin is being written.
                            fixProcess.BeginOutputReadLine();
                            fixProcess.BeginErrorReadLine();

                            if (key != null)
                            {
                                // Had to call StandardInput.Close() to get this to show as "completed" one time...
                                ErrorLog.LogInfo(className, "Decrypting backup file " + fs.Name);
                                // Decrypts everything after the header straight into gbak's stdin.
                                IxlaVan.Backup.Encryption.RC4.Decrypt(key.Key, fs, fixProcess.StandardInput.BaseStream);
                                fs.Close();

                                // Closing stdin signals end of input; otherwise gbak would wait
                                // for more data and WaitForExit below would not return.
                                fixProcess.StandardInput.Close();
                                ErrorLog.LogInfo(className, "Completed backup file " + fs.Name);
                            }
                            else
                            {
                                ErrorLog.LogError(className, "...Error retrieving password...");
                                fixProcess.Kill();
                                success = false;
                                message = message + "Failed to complete restore.";
                            }
                        }
                        else
                        {
                            ErrorLog.LogError(className, "..Missing Unique Code: Failed to find the RESTORE_FROM CONFIG_PARAM: This does not look like a valid SyroTo Database");
                            success = false;
                            message = message + "Failed to complete restore. Please specify a valid SyroTo database file.";
                        }
                    }
                }
                catch (Exception e)
                {
                    ErrorLog.LogError(className, "...Error Writing GBak STDIN: " + e.Message);
                    if (fixProcess != null)
                    {
                        fixProcess.Kill();
                    }
                    success = false;
                    message = message + "Failed to complete restore.";
                }

                if (fixProcess != null)
                {
                    // Waits whether or not the process was killed.
                    fixProcess.WaitForExit();
                }

                ErrorLog.LogInfo(className, "...Restore process has exited...");
            }

            if (fs != null)
            {
                // A second Close after the one that follows decryption does no harm.
                fs.Close();
            }

            // After a successful restore the database counts as online, so the gfix -online step
            // below is skipped and migration and the restore-mode exit may run.
            if (success && dbOffline)
            {
                dbOffline = false;
            }

            // The database is brought back online only after a failure that followed a completed
            // shutdown. No failure path exits restore mode.
            if (!success)
            {
                if (dbOffline)
                {
                    ErrorLog.LogInfo(className, "Attempting to bring database back online");

                    Process onlineProcess = Process.Start(gFix2Info);
                    onlineProcess.WaitForExit();
                    // Any stderr text counts as failure and leaves dbOffline true.
                    String error = onlineProcess.StandardError.ReadToEnd();
                    if (!String.IsNullOrEmpty(error))
                    {
                        ErrorLog.LogError("Failed to bring database back online!");
                        message = message + "\r\n" + "Failed to bring database back online: " + error + "\r\n";
                    }
                    else
                    {
                        ErrorLog.LogInfo("Successfully brought database back online!");
                        dbOffline = false;
                    }
                }
            }

            // Runs against the connection string of a new context. An exception here replaces the
            // accumulated message instead of appending to it.
            if (success && !dbOffline)
            {
                ErrorLog.LogInfo(className, "Attempting to automatically migrate restored database");
                try
                {
                    String connStr = null;
                    using (FBEntities entities = UnitTestAware.FBEntities())
                    {
                        connStr = entities.Database.Connection.ConnectionString;
                    }
                    if (connStr != null)
                    {
                        ErrorLog.LogInfo("About to execute Entity Migrations");
                        Migration.Migrate(connStr);
                        ErrorLog.LogInfo("Successfully automatically migrated restored database to latest version");
                    }
                    else
                    {
                        ErrorLog.LogError(className, "Connection String is still null");
                        throw new Exception("Failed to execute the migration code because the database connection string is not set");
                    }

                }
                catch (Exception e)
                {
                    ErrorLog.LogInfo(className, "Failed to automatically migrate restored database" + e.Message);
                    message = e.Message + "\r\n" + "Failed to automatically migrate restored database";
                    success = false;
                }
            }

            if (success && !dbOffline)
            {
                if (dbResMode)
                {
                    ErrorLog.LogInfo(className, "Attempting to exit db restore mode");
                    // A failure here marks the whole restore as failed even though the data was
                    // loaded, and the message says so.
                    success = UnitTestAware.ExitDbRestoreMode();
                    if (!success)
                    {
                        ErrorLog.LogError(className, "...Failed to exit DB restore mode...");
                        message = message + "\r\nRestore successful. But failed to exit DB restore mode.";
                    }
                    else
                    {
                        ErrorLog.LogError(className, ".... Exiting db restore mode 2....");
                        dbResMode = false;
                    }
                }
            }

            if (success)
            {
                ErrorLog.LogInfo(className, "Status: " + message);
            }
            else
            {
                ErrorLog.LogError(className, "Status: " + message);
            }

            return success;
        }

        /// <summary>
        /// Reads the first CONFIG_PARAM whose NAME matches restore_from, ignoring case, and parses
        /// its STRING_VALUE as a Guid into pwd, then builds key from it. A missing or empty value
        /// gives pwd = Guid.Empty with a key built from it, and still counts as success. A database
        /// error or an unparseable value returns false and appends text to message; pwd and key
        /// keep the caller's values. fpath receives the raw value.
        /// </summary>
        private static bool GetBackupPassword(ref String message, ref Guid pwd, ref BackupUniqueKey key, ref String fpath)
        {
            bool success = true;

            // Retrieve the password path/filename from CONFIG_PARAMS
            using (FBEntities entities = UnitTestAware.FBEntities())
            {
                try
                {
                    fpath = (from p in entities.CONFIG_PARAM
                             where p.NAME.ToLower() == "restore_from"
                             select p.STRING_VALUE).FirstOrDefault();
                }
                catch
                {
                    message = message + "Database access failed. ";
                    success = false;
                }

                if (success)
                {
                    if (!String.IsNullOrEmpty(fpath))
                    {
                        try
                        {
                            pwd = new Guid(fpath);
                            key = new BackupUniqueKey(pwd);
                        }
                        catch
                        {
                            success = false;
                            message = message + "Invalid backup file header. ";
                        }
                    }
                    else
                    {
                        pwd = Guid.Empty;
                        key = new BackupUniqueKey(pwd);
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Both operations call this first. It returns false when the constructor nulled the gbak
        /// path or the backup directory, appending a line for each one; message is only added to,
        /// never cleared.
        /// </summary>
        private bool CanAccessDatapath(ref String message)
        {
            bool success = true;

            if (GBakBinPath == null || BackupPath == null)
            {
                if (GBakBinPath == null)
                {
                    message = message + "Error: gbak backup/restore executable is undefined. ";
                }
                if (BackupPath == null)
                {
                    message = message + "Error: backup directory path is undefined.";
                }
                message = message + "\r\n\r\nPlease manually set the executable's path in IxlaVan/Web.config";
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Plaintext header in front of the encrypted body. The versioned layout is 37 bytes: a
        /// Guid.Empty marker (16), FileVersion (2), DBVersion (2), Unique (16) and RequirePassword
        /// (1). The short layout is 17 bytes: Unique (16) then RequirePassword (1). The reader
        /// tells the two apart by whether the first 16 bytes equal Guid.Empty.
        /// </summary>
        private class FileBackupHeader
        {
            /// <summary>
            /// Version is the DBVersion reported for the short layout; AUTO_MIGRATION_VERSION is
            /// the highest DBVersion ExecuteRestore accepts.
            /// </summary>
            public const UInt16 Version = 0;
            public const UInt16 AUTO_MIGRATION_VERSION = 23;

            private static readonly UInt16 FILE_VERSION = 1;
            /// <summary>
            /// Written into new headers and equal to AUTO_MIGRATION_VERSION, so fresh backups pass
            /// the restore version check.
            /// </summary>
            private static readonly UInt16 DB_VERSION = Convert.ToUInt16(23);

            public bool RequirePassword { get; private set; }
            public Guid Unique { get; private set; }

            public UInt16 FileVersion { get; private set; }
            public UInt16 DBVersion { get; private set; }

            /**
             * Used when writing a file
             */
            public FileBackupHeader(bool requirePassword, Guid guid)
            {
                this.RequirePassword = requirePassword;
                this.Unique = guid;
                this.FileVersion = FILE_VERSION;
                this.DBVersion = Backup.FileBackupHeader.DB_VERSION;
            }

            /**
             * Used when reading a file
             */
            public FileBackupHeader(FileStream fs)
            {
                if (fs.CanRead)
                {
                    // Rewinds so the header is read from offset 0 whatever the stream's position.
                    fs.Seek(0, SeekOrigin.Begin);
                    // The reader is not disposed, so fs stays open and positioned after the header
                    // for decryption.
                    BinaryReader reader = new BinaryReader(fs, Encoding.GetEncoding(MagicStrings.MAGIC_NUMBER_CP1252));
                    this.Unique = new Guid(reader.ReadBytes( Guid.Empty.ToByteArray().Length ));
                    // A first Guid that is not Guid.Empty means the short layout, whose versions
                    // are reported as 0.
                    if (this.Unique == Guid.Empty)
                    {
                        this.FileVersion = reader.ReadUInt16();
                        this.DBVersion = reader.ReadUInt16();
                        this.Unique = new Guid(reader.ReadBytes(Guid.Empty.ToByteArray().Length));
                    }
                    else
                    {
                        this.FileVersion = 0;// Version 0 means we read an empty Guid...
                        this.DBVersion = 0;
                    }
                    // Read in both layouts; it is the last header byte, so the body starts right
                    // after it.
                    this.RequirePassword = reader.ReadBoolean();
                }
                else
                {
                    throw new IOException("Backup file is not readable");
                }
            }

            /**
             * Used for writing a header to the file
             */
            public void WriteHeader(FileStream fs)
            {
                if (fs.CanWrite)
                {
                    // Writes at the stream's current position, which is the start of the freshly
                    // created backup file. The writer is not disposed, so fs stays open for the
                    // encrypted body.
                    BinaryWriter writer = new BinaryWriter(fs, Encoding.GetEncoding(MagicStrings.MAGIC_NUMBER_CP1252));
                    writer.Write(Guid.Empty.ToByteArray());
                    writer.Write(this.FileVersion);
                    writer.Write(this.DBVersion);
                    writer.Write(this.Unique.ToByteArray());
                    writer.Write(this.RequirePassword);
                }
                else
                {
                    throw new IOException("Backup file is not writable");
                }
            }
        }
    }
}
