using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace MelbeRa
{
    /// <summary>
    /// The application log of every part. Entries go to System.Diagnostics.Trace, so the trace
    /// listeners in the program's config file decide where they are written.
    /// </summary>
    public static class ErrorLog
    {
        /// <summary>
        /// A format item such as {0} or {1,5}.
        /// </summary>
        private static readonly Regex FormatItem = new Regex(@"\{\d+");

        /// <summary>
        /// Logs an exception with its stack trace as an error.
        /// </summary>
        public static void Log(Exception ex)
        {
            Trace.TraceError(ex.ToString());
        }

        /// <summary>
        /// Logs an error; see <see cref="Format"/> for how the arguments are used.
        /// </summary>
        public static void LogError(string format, params object[] args)
        {
            Trace.TraceError(Format(format, args));
        }

        /// <summary>
        /// Logs a warning; see <see cref="Format"/> for how the arguments are used.
        /// </summary>
        public static void LogWarning(string format, params object[] args)
        {
            Trace.TraceWarning(Format(format, args));
        }

        /// <summary>
        /// Logs an information entry; see <see cref="Format"/> for how the arguments are used.
        /// </summary>
        public static void LogInfo(string format, params object[] args)
        {
            Trace.TraceInformation(Format(format, args));
        }

        /// <summary>
        /// Logs an information entry whose text is built only when it is written. The first
        /// argument names the entry; the built text is the whole message.
        /// </summary>
        public static void LogInfo(string source, Func<string> message)
        {
            Trace.TraceInformation(message());
        }

        /// <summary>
        /// A text without arguments is logged as it is. A text with format items is formatted
        /// with the arguments. A text without format items, as in Backup's (className, message)
        /// calls, names the source, and the arguments follow it.
        /// </summary>
        private static string Format(string format, object[] args)
        {
            if (args == null || args.Length == 0)
                return format;

            if (!FormatItem.IsMatch(format))
                return format + ": " + string.Join(" ", args);

            return string.Format(format, args);
        }
    }
}
