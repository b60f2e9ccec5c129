/*
 * Holds only fixed channel names as string constants, compiled into callers as literals. By prefix
 * they split into RHDC_SINGLETON_ channels, one RHDC_PERSONAL_ channel and the RHDC_AGENT_
 * channels. Each value repeats its name, so a name read back from a stored key spells its
 * constant.
 */
namespace A
{
  /// <summary>
  /// Names of the historical data channels (RedisHistoricalDataKey.HistoricalDataName) that the
  /// server monitor feeds from queue and agent events. Each value is the channel's own name.
  /// </summary>
  internal static class HistoricalDataChannels
  {
    public const string RHDC_SINGLETON_PVQ = "RHDC_SINGLETON_PVQ";
    public const string RHDC_SINGLETON_THR = "RHDC_SINGLETON_THR";
    public const string RHDC_SINGLETON_CQR = "RHDC_SINGLETON_CQR";
    public const string RHDC_SINGLETON_CQW = "RHDC_SINGLETON_CQW";
    public const string RHDC_SINGLETON_EC = "RHDC_SINGLETON_EC";
    /// <summary>
    /// The two memory channels carry their unit, bytes, in the name; the other singleton names give
    /// no unit.
    /// </summary>
    public const string RHDC_SINGLETON_FREE_PHYSICAL_MEMORY_BYTES = "RHDC_SINGLETON_FREE_PHYSICAL_MEMORY_BYTES";
    public const string RHDC_SINGLETON_FREE_VIRTUAL_MEMORY_BYTES = "RHDC_SINGLETON_FREE_VIRTUAL_MEMORY_BYTES";
    public const string RHDC_SINGLETON_AVG_FENSATIX_HOLD_TIME = "RHDC_SINGLETON_AVG_FENSATIX_HOLD_TIME";
    public const string RHDC_SINGLETON_AVG_AA_PROMPT_TIME = "RHDC_SINGLETON_AVG_AA_PROMPT_TIME";
    public const string RHDC_SINGLETON_AVG_AA_HOLD_TIME = "RHDC_SINGLETON_AVG_AA_HOLD_TIME";
    public const string RHDC_SINGLETON_LINES_IN_USE = "RHDC_SINGLETON_LINES_IN_USE";
    public const string RHDC_SINGLETON_AVG_DEFAULT_AA_INTERACTION_TIME = "RHDC_SINGLETON_AVG_DEFAULT_AA_INTERACTION_TIME";
    public const string RHDC_PERSONAL_QUEUE_WAIT_TIME = "RHDC_PERSONAL_QUEUE_WAIT_TIME";
    /// <summary>
    /// Five RHDC_AGENT_ channels follow, and each is its own distinct name.
    /// </summary>
    public const string RHDC_AGENT_AVAILABLE = "RHDC_AGENT_AVAILABLE";
    public const string RHDC_AGENT_LOGGED_IN = "RHDC_AGENT_LOGGED_IN";
    public const string RHDC_AGENT_ON_PHONE = "RHDC_AGENT_ON_PHONE";
    public const string RHDC_AGENT_ON_WEBPHONE = "RHDC_AGENT_ON_WEBPHONE";
    public const string RHDC_AGENT_ON_MOBILE = "RHDC_AGENT_ON_MOBILE";
  }
}
