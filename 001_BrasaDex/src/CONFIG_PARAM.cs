/*
 * Named setting that stores a string value and an optional number, which is null when absent.
 */
using System;

namespace BrasaDex
{
    public class CONFIG_PARAM
    {
        public long CONFIG_PARAM_ID { get; set; }
        public string NAME { get; set; }
        public string STRING_VALUE { get; set; }
        public Nullable<long> NUMERIC_VALUE { get; set; }
    }
}
