/*
 * Declares the outcome codes for operations, ranging from success through phone, server, license,
 * version and update failures to cancellation, exit and internal exceptions.
 */
namespace Fensatix.Interact.Data
{
    public enum ErrorCode
    {
        /// <summary>
        /// Invalid takes value zero, so default(ErrorCode) or an unassigned field reads as Invalid
        /// rather than NoError, which is one.
        /// </summary>
        Invalid,
        NoError,
        NoPhone,
        NoPhoneConnection,
        NoServerFound,
        NoServerConfiguration,
        NoLicenses,
        BadConnection,
        LogonFailure,
        OldServerVersion,
        IncompatibleVersion,
        UnknownServerVersion,
        LicenseRetrievalFailure,
        LicenseDisabled,
        MultipleLicenseDisabled,
        ProcessCancelled,
        PortalCheckFailed,
        BadParams,
        AppUpdateRequired,
        AppUpdateAvailable,
        AppUpdateNewLicense,
        PhoneConnectionLost,
        Exit,
        InternalException,
        Other
    }
}
