namespace MelbeRa
{
    public enum NotifyOnTypes
    {
        None = 0,
        FailOnly = 1,
        SuccessOnly = 2,
        /// <summary>
        /// Always equals FailOnly | SuccessOnly, so the values can be tested as bit flags.
        /// </summary>
        Always = 3,
        Error = 4,
        Warning = 8
    }

    public enum NotifySecureTypes
    {
        None = 0,
        TLS = 1,
        SSL = 2,
        /// <summary>
        /// TLS from the connect on (the SSL connection of SslTcpClient).
        /// </summary>
        Implicit = SSL,
        /// <summary>
        /// TLS asked for after the greeting.
        /// </summary>
        Explicit = TLS
    }

    /// <summary>
    /// Values are SMTP reply codes, so a numeric server reply casts straight to this enum.
    /// </summary>
    public enum SmtpStatusCodeEx
    {
        AuthenticateOK = 235,
        AuthenticateContinue = 334,
        AuthenticationFailure = 530,
        AuthenticationMechWeak = 534,
        EncryptionRequiredForAuth = 538,
        TempAuthFailure = 454
    }
}
