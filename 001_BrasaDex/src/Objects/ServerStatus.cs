namespace BrasaDex.Objects
{
    /// <summary>
    /// Status of a phone server. It travels as its integer value in ServerState (ProtoMember 2),
    /// so every process must use the same numbering: add new members at the end only. Unknown is
    /// 0, the value a ServerState without a status decodes to.
    /// </summary>
    public enum ServerStatus
    {
        Unknown,
        Enabled,
        Disabled,
        Discovered,
        Disconnected,
        Initializing,
        InitializationFailed,
        InitializationRevoked,
        ProcessingHistory,
        Connected,
        ServerStarted,
        TelephonyStarted,
        TelephonyRebooted,
        TelephonyRestarted,
        TelephonyOffline,
        TelephonyFactoryReset,
        TelephonyLicenseExpired,
        LogReceived,
        LoginFailed,
        Reconnecting,
        Restarting,
        Removed,
        Unmonitored,
        Registering,
        Monitoring
    }
}
