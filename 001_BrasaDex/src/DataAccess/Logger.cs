using System;

namespace BrasaDex.DataAccess
{
    /// <summary>
    /// Debug and trace entries of the cache reader. Like MelbeRa's ErrorLog they go to
    /// System.Diagnostics.Trace, so the trace listeners in the program's config file decide where
    /// they are written; the category tells the level.
    /// </summary>
    internal static class Logger
    {
        public static void Debug(string message)
        {
            System.Diagnostics.Trace.WriteLine(message, "Debug");
        }

        public static void Trace(Func<string> messageFactory)
        {
            System.Diagnostics.Trace.WriteLine(messageFactory(), "Trace");
        }
    }
}
