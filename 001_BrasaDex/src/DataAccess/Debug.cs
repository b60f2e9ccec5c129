using System;

namespace BrasaDex.DataAccess
{
    /// <summary>
    /// Category trace lines of the data access classes, written to the trace file of A.TraceLog.
    /// </summary>
    internal static class Debug
    {
        public static void WriteLine(string category, Func<string> messageFactory)
        {
            A.TraceLog.Log(category, messageFactory);
        }

        public static void WriteLine(string category, string format, params object[] args)
        {
            A.TraceLog.Log(category, format, args);
        }
    }
}
