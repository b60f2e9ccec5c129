/*
 * Declares the states, phases and kinds of status detail used to describe progress, plus the
 * signature a handler needs to receive StatusEventArgs.
 */
using System;

namespace Fensatix.Interact.Validation
{
    public enum State
    {
        /// <summary>
        /// Invalid is zero here and in Phase, so unset values of either enum read as Invalid.
        /// </summary>
        Invalid,
        Login,
        Validate,
        PhoneConnect,
        Updating,
        UpdateAvailable,
        UpdateDownloaded,
        UpdateFailed,
        Downloading,
        NormalOperation,
        OperationCancelled,
        LicenseCheck,
        DisabledLicense,
        Run,
        Exit,
        Shutdown
    }
    public enum Phase
    {
        Invalid,
        Start,
        InProgress,
        Updating,
        Complete
    }
    public enum StatusDetailType
    {
        Version,
        ProductList,
        MsgString,
        HandsetInfo,
        /// <summary>
        /// Unknown comes last, at value four, so default(StatusDetailType) is Version, not Unknown.
        /// </summary>
        Unknown
    }

    public delegate void StatusEventHandler(object sender, StatusEventArgs e);
}
