/*
 * Declares an attribute that takes a string and keeps nothing, and a process-wide dictionary of
 * LOCAL_TIME values keyed by long.
 */
#region

using System.Collections.Generic;
using BrasaDex;

#endregion

namespace RenveTec
{
    class AssemblyInfoAttribute : System.Attribute
    {
        public AssemblyInfoAttribute(string str)
        {
        }
    }

    static class Globals
    {
        public static Dictionary<long, LOCAL_TIME> FensatixTimeZones
        {
            get { return _fensatixTimeZones; }
            set { _fensatixTimeZones = value; }
        }

        /// <summary>
        /// Starts empty rather than null, so reads work before any assignment.
        /// </summary>
        private static Dictionary<long, LOCAL_TIME> _fensatixTimeZones = new Dictionary<long, LOCAL_TIME>();
    }
}
