/*
 * Writes diagnostic entries to one file per process. Logging is on only when an application
 * setting, read as hexadecimal, equals one of two fixed codes. The static constructor reads the
 * settings once and opens the file; unless the raw code was given, it wraps the file in an AES
 * encrypting stream. Every later write goes through s_stream under the s_sync lock. Log writes a
 * header, the message and a flush. Close disposes the streams and turns logging off for the rest
 * of the process, because the static constructor never runs again.
 */
namespace A {
    using System;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;

    internal class TraceLog {
        private readonly static string s_logName;
        private readonly static byte[] s_iv;
        private readonly static byte[] s_key;
        private readonly static object s_sync;
        private static AesManaged s_aes;
        /// <summary>
        /// Kept apart from s_stream so Close can dispose it and drop the reference.
        /// </summary>
        private static CryptoStream s_cryptoStream;
        /// <summary>
        /// True only for RawModeCode: the file is written as plain ASCII and a suffix is added to
        /// its name.
        /// </summary>
        private static bool s_isRaw;
        private static bool s_isEnabled;
        private static TraceLog s_instance;
        /// <summary>
        /// This is either the file stream itself or, in encrypted mode, the CryptoStream wrapping
        /// it. It is null when logging is off or the file could not be created, and Log then writes
        /// nothing.
        /// </summary>
        private static Stream s_stream;
        private readonly object m_sync;
        private const string RawModeName = "Vl____R";
        private const ulong RawModeCode = 13802727753454054927UL;
        private const ulong EncryptedModeCode = 717262897265365139UL;
        private const string EncryptedModeName = "Vl____E";
        public static bool IsEnabled {
            get {
                return s_isEnabled;
            }
        }

        static TraceLog() {
            s_logName = string.Empty;
            s_iv = Encoding.ASCII.GetBytes("IV_PLACEHOLDER16");
            s_key = Encoding.ASCII.GetBytes("ENCRYPTION_KEY_PLACEHOLDER_32BYT");
            s_sync = new object();
            s_aes = null;
            s_cryptoStream = null;
            s_isRaw = false;
            s_isEnabled = false;
            s_instance = null;
            s_stream = null;
            // A missing setting gives 0, and text that is not valid hexadecimal leaves
            // ulong.MaxValue. Neither equals a mode code, so both keep logging off.
            string modeSetting = ConfigurationManager.AppSettings[VG.A(148975)];
            ulong mode = ulong.MaxValue;
            try {
                mode = modeSetting == null ? 0UL : Convert.ToUInt64(modeSetting, 16);
            }
            catch (Exception) {
                ;
            }
            s_logName = ConfigurationManager.AppSettings[VG.A(148990)];
            // A null or empty log name falls back to a fixed default name.
            s_logName = s_logName == string.Empty || s_logName == null ? VG.A(149005) : s_logName;
            s_isEnabled = mode == 717262897265365139UL || mode == 13802727753454054927UL;
            s_isRaw = mode == 13802727753454054927UL;
            if (s_isEnabled) {
                if (s_sync == null) {
                    s_sync = new object();
                }
                if (s_stream == null) {
                    try {
                        string pathFormat = VG.A(149026);
                        // The file name is built from four values: a registry value (with its own
                        // default), the current UTC time, the raw suffix or an empty string, and
                        // the log name. CreateNew throws if the file already exists. That failure,
                        // like any other here, leaves s_stream null, so IsEnabled stays true but
                        // nothing is written.
                        s_stream = new FileStream(string.Format(pathFormat, Microsoft.Win32.Registry.GetValue(VG.A(149127), VG.A(149208), VG.A(149233)), DateTime.UtcNow, (s_isRaw ? VG.A(149288) : ""), s_logName), FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                        if (!s_isRaw) {
                            s_aes = new AesManaged();
                            // From here on s_stream is the CryptoStream, so every write, including
                            // the first line below, passes through AES before reaching the file.
                            s_cryptoStream = new CryptoStream(s_stream, s_aes.CreateEncryptor(s_key, s_iv), CryptoStreamMode.Write);
                            s_stream = s_cryptoStream;
                        }
                        // A newly created file gets one entry even before any Log call.
                        WriteLine(s_stream, VG.A(149301), new object[0]);
                        s_stream.Flush();
                    }
                    catch (Exception) {
                        s_stream = null;
                    }
                }
            }
        }

        private TraceLog() {
            if (this.m_sync == null) {
                this.m_sync = new object();
            }
        }

        /// <summary>
        /// Created lazily under s_sync. The lock is released before Log takes it again, so the two
        /// acquisitions never nest.
        /// </summary>
        private static TraceLog Instance {
            get {
                bool lockTaken = false;
                try {
                    Monitor.Enter(TraceLog.s_sync, ref lockTaken);
                    if (TraceLog.s_instance == null) {
                        TraceLog.s_instance = new TraceLog();
                    }
                    return TraceLog.s_instance;
                }
                finally {
                    if (lockTaken) {
                        Monitor.Exit(TraceLog.s_sync);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the same lock as Log, so no entry is half-written while the streams are disposed.
        /// An entry already past its enabled check then finds s_stream null under the lock and
        /// writes nothing.
        /// </summary>
        public static void Close() {
            bool lockTaken = false;
            try {
                Monitor.Enter(TraceLog.s_sync, ref lockTaken);
                TraceLog.s_instance = null;
                TraceLog.s_isEnabled = false;
                if (TraceLog.s_stream != null) {
                    TraceLog.s_stream.Dispose();
                }
                TraceLog.s_stream = null;
                if (TraceLog.s_cryptoStream != null) {
                    TraceLog.s_cryptoStream.Dispose();
                    TraceLog.s_cryptoStream = null;
                }
                if (TraceLog.s_aes != null) {
                    TraceLog.s_aes.Dispose();
                    TraceLog.s_aes = null;
                }
                TraceLog.s_isRaw = false;
            }
            finally {
                if (lockTaken) {
                    Monitor.Exit(TraceLog.s_sync);
                }
            }
        }

        /// <summary>
        /// The factory runs only when logging is on, so callers pay for building the message only
        /// then. If it throws, two entries under the same category record the exception's message
        /// and stack trace instead.
        /// </summary>
        public static void Log(string category, Func<string> messageFactory) {
            if (!TraceLog.IsEnabled) {
                return;
            }
            try {
                TraceLog.Log(category, messageFactory.Invoke(), new object[0]);
            }
            catch (Exception ex) {
                TraceLog.Log(category, VG.A(148834), ex.Message);
                TraceLog.Log(category, VG.A(148925), ex.StackTrace);
            }
        }

        /// <summary>
        /// Entries are serialized on the static lock so header and text stay together in the
        /// file.
        /// </summary>
        public static void Log(string category, string format, params object[] args) {
            if (TraceLog.Instance.m_sync == null) {
                return;
            }
            // Checked before taking the lock, so disabled logging costs no locking.
            if (!TraceLog.s_isEnabled) {
                return;
            }
            bool lockTaken = false;
            try {
                Monitor.Enter(TraceLog.s_sync, ref lockTaken);
                // With no arguments, the text is rewritten by two replacements before
                // string.Format runs on it in WriteLine.
                if (args.Length == 0) {
                    format = format.Replace(VG.A(148740), VG.A(148743)).Replace(VG.A(127265), VG.A(148748));
                }
                if (TraceLog.s_stream != null) {
                    // Categories matching IsBareCategory get only the category as a header. All
                    // others also get the UTC time, process id and managed thread id.
                    if (!TraceLog.IsBareCategory(category)) {
                        TraceLog.Write(TraceLog.s_stream, VG.A(148753), DateTime.UtcNow, category, Process.GetCurrentProcess().Id, Thread.CurrentThread.ManagedThreadId);
                    }
                    else {
                        TraceLog.Write(TraceLog.s_stream, VG.A(1), category);
                    }
                    TraceLog.WriteLine(TraceLog.s_stream, format, args);
                    // Flushed after every entry rather than only at Close.
                    TraceLog.s_stream.Flush();
                }
            }
            finally {
                if (lockTaken) {
                    Monitor.Exit(TraceLog.s_sync);
                }
            }
        }

        /// <summary>
        /// True when the category starts with either of two prefixes, compared culture-sensitively
        /// by StartsWith. A null category throws here, inside Log's lock, and Log's finally still
        /// releases the lock.
        /// </summary>
        private static bool IsBareCategory(string category) {
            return category.StartsWith(VG.A(148956)) || category.StartsWith(VG.A(148959));
        }

        /// <summary>
        /// ASCIIEncoding turns each character outside 0–127 into '?', so non-ASCII text is not
        /// kept.
        /// </summary>
        private static void Write(Stream stream, string format, params object[] args) {
            byte[] bytes = new ASCIIEncoding().GetBytes(string.Format(format, args));
            stream.Write(bytes, 0, bytes.Length);
        }

        private static void WriteLine(Stream stream, string format, params object[] args) {
            // The message and Environment.NewLine are joined by one more format string, so each
            // entry ends its line.
            byte[] bytes = new ASCIIEncoding().GetBytes(string.Format(VG.A(148962), string.Format(format, args), Environment.NewLine));
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
