using System;
using A;

namespace BrasaDex.Query
{
    public partial class AgentHistoryQuery : BaseQuery
    {
        public static string RemoveMilliseconds(TimeSpan timeSpan)
        {
            string time = timeSpan.ToString(VG.A(128589));
            // When the last separator sits at index zero, there is nothing before it to keep, so
            // the whole formatted text is returned.
            if (time.LastIndexOf(VG.A(128592), StringComparison.Ordinal) == 0)
            {
                return time;
            }
            // Keeps the text before the last separator, then drops the first two characters of
            // that remainder.
            return time.Substring(0, time.LastIndexOf(VG.A(128592), StringComparison.Ordinal)).Remove(0, 2);
        }
    }
}
