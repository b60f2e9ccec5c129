/*
 * Holds a report's start and end times and its interval type as plain settable properties.
 */
using System;

namespace BrasaDex.Query
{
   public class ReportInterval
   {
      public ReportInterval()
      {

      }

      public DateTime Start { get; set; }

      public DateTime End { get; set; }

      public ReportIntervalType Type { get; set; }
   }

}
