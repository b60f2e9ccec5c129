using System.Collections.Generic;

namespace A
{
  /// <summary>
  /// Field-name tables that FensatixLoggerServer builds on first use, one for agent alarms and
  /// one for queue alarms, each mapping an alarm FIELD_NAME to its case number.
  /// </summary>
  internal static class AlarmFieldIndexes
  {
    internal static Dictionary<string, int> AgentFields;
    internal static Dictionary<string, int> QueueFields;
  }
}
