using System;

namespace BrasaDex
{
    /// <summary>
    /// One row of the agent summary report; each value is a long except EVENT_TIME.
    /// </summary>
    public class AgentSummaryReportResult
    {
        public long TCSERVMAX { get; set; }
        public long TCSERVMIN { get; set; }
        public long TMCMAX { get; set; }
        public long TMCMIN { get; set; }
        public long TTS { get; set; }
        public long LAT { get; set; }
        public long TTTA { get; set; }
        public long TLT { get; set; }
        public DateTime EVENT_TIME { get; set; }
        public long EPOCH { get; set; }

    }
}
