using System;

namespace BrasaDex.Query
{
    /// <summary>
    /// Raised when a report cannot be run as asked: access refused or periods that do not fit.
    /// </summary>
    public class QueryException : Exception
    {
        public QueryException(string message)
            : base(message)
        {
        }
    }
}
