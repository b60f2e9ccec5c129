using System.Collections.Generic;

namespace A
{
  /// <summary>
  /// Field-name tables that FensatixLoggerServer builds on first use: C for agent alarms, D for queue alarms, each
  /// mapping an alarm FIELD_NAME to its case number.
  /// </summary>
  internal static class ZF
  {
    internal static Dictionary<string, int> C;
    internal static Dictionary<string, int> D;
  }
}
