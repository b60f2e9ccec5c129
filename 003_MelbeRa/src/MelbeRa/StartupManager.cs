using System;
using System.Collections.Generic;

namespace MelbeRa
{
    /// <summary>
    /// Collects the start and stop records of a service and reports them through the error log.
    /// </summary>
    public static class StartupManager
    {
        /// <summary>
        /// The records in the order they were added, as category and text.
        /// </summary>
        private static readonly List<KeyValuePair<string, string>> m_Records = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Adds a record. The text is built at once, so times in it are those of the call.
        /// </summary>
        /// <param name="category">The part of the service the record is about</param>
        /// <param name="message">Builds the record text</param>
        public static void Add(string category, Func<string> message)
        {
            string recordText = message();
            lock (m_Records)
            {
                m_Records.Add(new KeyValuePair<string, string>(category, recordText));
            }
        }

        /// <summary>
        /// Gets whether records wait to be reported.
        /// </summary>
        public static bool HasRecords
        {
            get
            {
                lock (m_Records)
                {
                    return m_Records.Count > 0;
                }
            }
        }

        /// <summary>
        /// Writes every waiting record to the error log and clears them.
        /// </summary>
        public static void ReportError()
        {
            List<KeyValuePair<string, string>> records;
            lock (m_Records)
            {
                records = new List<KeyValuePair<string, string>>(m_Records);
                m_Records.Clear();
            }

            foreach (KeyValuePair<string, string> record in records)
            {
                ErrorLog.LogError("{0}: {1}", record.Key, record.Value);
            }
        }
    }
}
