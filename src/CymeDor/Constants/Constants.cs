/*
 * Holds the numbers the API returns to clients and the values it writes into PartnerUserAudit
 * rows. ResponseStatusCode groups its codes by thousands, one block for each area of failure.
 */
namespace CymeDor.Constants;

/// <summary>
/// The status code of an ApiResponse; the numbers are sent to clients, so they are not renumbered.
/// </summary>
public enum ResponseStatusCode
{
    /// <summary>
    /// Codes below 1000 are the outcomes that are not errors.
    /// </summary>
    Success = 0,
    Accepted = 1,
    /// <summary>
    /// The 1000 block covers general and infrastructure failures.
    /// </summary>
    GeneralError = 1000,
    UnhandledException = 1001,
    DatabaseError = 1002,
    UpdateDatabaseSaveFailed = 1003,
    EmailSendError = 1004,
    SignatureInvalid = 1005,
    SignatureRequested = 1006,
    /// <summary>
    /// The 2000 block covers login and tenant failures.
    /// </summary>
    AuthenticationFailed = 2000,
    InvalidPartnerUserLogin = 2001,
    PartnerUserLoginFailed = 2002,
    PartnerUserLoginDisabled = 2003,
    PartnerExpired = 2004,
    /// <summary>
    /// The 3000 block covers device state failures.
    /// </summary>
    DeviceNotFound = 3000,
    DeviceInvalid = 3001,
    DeviceNotAssigned = 3002,
    DeviceIsDisabled = 3003,
    DeviceExpired = 3004,
    DeviceAlreadyProvisioned = 3005,
    InvalidDeviceOtpType = 3006,
    /// <summary>
    /// The 4000 block covers OTP checks.
    /// </summary>
    OTPInvalid = 4000,
    BogusOTP = 4001,
    OtpAlreadyUsed = 4002,
    OtpInvalidDeviceExceededMaxUses = 4003,
    OtpTimeDriftWindowLow = 4004,
    SendOtpExpiredFailure = 4005,
    /// <summary>
    /// The 5000 block covers push authentication.
    /// </summary>
    PushExpiredFailure = 5000,
    PushBadTooEarly = 5001,
    PushAuthIdFailure = 5002,
    PushAuthIdRejected = 5003,
    PushTokenAlreadyExistsForDevice = 5004
}

/// <summary>
/// PartnerUserAudit.Action values.
/// </summary>
public enum AuditAction
{
    /// <summary>
    /// The actions are numbered from 1 with no gaps.
    /// </summary>
    Login = 1,
    Auth = 2,
    Authentication = 3,
    AuthenticatePartnerUserToken = 4,
    ValidateOtp = 5,
    ActivateDevice = 6,
    SendPushMessage = 7,
    DeviceAdded = 8,
    DeviceDeleted = 9,
    Check = 10
}

/// <summary>
/// PartnerUserAudit.Type values.
/// </summary>
public static class AuditType
{
    /// <summary>
    /// Default is 0, and the other types count up from 1.
    /// </summary>
    public const short Default = 0;
    public const short User = 1;
    public const short Login = 2;
    public const short UserManagement = 3;
}

/// <summary>
/// PartnerUserAudit.Severity values.
/// </summary>
public static class Severity
{
    /// <summary>
    /// Severities rise from 1 for Info to 4 for Faulted.
    /// </summary>
    public const short Info = 1;
    public const short Warning = 2;
    public const short Error = 3;
    public const short Faulted = 4;
}
