/*
 * Defines a closed set of audit result codes as a type-safe enumeration. Each public static field
 * builds one instance through the private constructor, which records it in a shared list, and Find
 * scans that list to turn a stored number back into its instance. The list holds exactly the
 * instances declared below, in declaration order, and the set can't grow at run time because the
 * constructor is private. ToString gives the number, so a code prints as it is stored, while Name
 * carries the field's own name. A lookup of a number with no declared code falls back to
 * DiagnosticTrace instead of null.
 */
using System.Collections.Generic;
using System.Linq;

namespace SyleLioClassLib.Constants
{
    /// <summary>
    /// The outcome an audit row records ([PartnerUserAudit].[ResultCode] holds Code); the AuthServer
    /// API answers with the same code (0 = success, 9xxx = the reason a call failed).
    /// </summary>
    public sealed class AuditResultCode
    {
        /// <summary>
        /// Must stay declared above every static instance field, because static initializers run in
        /// text order and the constructor's Add needs this list to exist already. If it were moved
        /// below them, it would still be null when the first instance is built, and the type
        /// initializer would throw.
        /// </summary>
        private static readonly List<AuditResultCode> _all = new List<AuditResultCode>();

        /// <summary>
        /// The number stored in the audit row and returned by the API. Find matches on it, so each
        /// declared instance needs its own number, and none of the numbers below repeats.
        /// </summary>
        public int Code { get; }
        /// <summary>
        /// The field's own name as text, e.g. "PartnerNotFound" for 9102; ToString does not use it.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Private, so the only instances are the static fields below. Each one registers itself in
        /// _all, which is what makes it reachable through Find, so adding a code means adding one
        /// field and nothing else.
        /// </summary>
        private AuditResultCode(int code, string name)
        {
            Code = code;
            Name = name;
            _all.Add(this);
        }

        /// <summary>An unknown code maps to DiagnosticTrace.</summary>
        public static AuditResultCode Find(int code)
        {
            // A linear scan in declaration order: Find(9142) returns InvalidPartnerUserLogin and
            // Find(0) returns Success. Find(1234) matches nothing, so FirstOrDefault yields null
            // and ?? substitutes DiagnosticTrace (9901). Callers never get null, but from the
            // result alone they can't tell an unknown number from a real 9901.
            return _all.FirstOrDefault(resultCode => resultCode.Code == code) ?? DiagnosticTrace;
        }

        /// <summary>The code's number.</summary>
        public override string ToString()
        {
            // Gives the number, not the name: concatenating PartnerNotFound into text writes
            // "9102", the same value [ResultCode] and the API carry.
            return Code.ToString();
        }

        /// <summary>
        /// Success is the only code with 0; every other declared code is in the 9xxx range, so
        /// testing for 0 separates success from every failure or trace code.
        /// </summary>
        public static readonly AuditResultCode Success = new AuditResultCode(0, "Success");
        /// <summary>
        /// Numbers don't follow declaration order (e.g. 9142 and 9140 sit among 9104–9112). Find
        /// does not rely on order, so a new code can go anywhere as long as its number is unused.
        /// </summary>
        public static readonly AuditResultCode Failure = new AuditResultCode(9100, "Failure");
        public static readonly AuditResultCode PartnerLoginFailed = new AuditResultCode(9101, "PartnerLoginFailed");
        public static readonly AuditResultCode PartnerNotFound = new AuditResultCode(9102, "PartnerNotFound");
        public static readonly AuditResultCode PartnerUserNotFound = new AuditResultCode(9103, "PartnerUserNotFound");
        public static readonly AuditResultCode PartnerUserLoginFailed = new AuditResultCode(9104, "PartnerUserLoginFailed");
        public static readonly AuditResultCode InvalidPartnerUserLogin = new AuditResultCode(9142, "InvalidPartnerUserLogin");
        public static readonly AuditResultCode OTPInvalid = new AuditResultCode(9106, "OTPInvalid");
        public static readonly AuditResultCode OTPTypeInvalid = new AuditResultCode(9107, "OTPTypeInvalid");
        public static readonly AuditResultCode NoDevicesDefined = new AuditResultCode(9108, "NoDevicesDefined");
        public static readonly AuditResultCode NoDevicesAvailable = new AuditResultCode(9109, "NoDevicesAvailable");
        public static readonly AuditResultCode DeviceDisabled = new AuditResultCode(9110, "DeviceDisabled");
        public static readonly AuditResultCode DeviceInvalid = new AuditResultCode(9140, "DeviceInvalid");
        public static readonly AuditResultCode InvalidDeviceConfig = new AuditResultCode(9112, "InvalidDeviceConfig");
        public static readonly AuditResultCode MaximumFailedOTPRequestsExceeded = new AuditResultCode(9113, "MaximumFailedOTPRequestsExceeded");
        public static readonly AuditResultCode SendOTPExpired = new AuditResultCode(9114, "SendOTPExpired");
        public static readonly AuditResultCode NoPushTokenForUser = new AuditResultCode(9115, "NoPushTokenForUser");
        public static readonly AuditResultCode PushFailure = new AuditResultCode(9116, "PushFailure");
        public static readonly AuditResultCode PushExpiredFailure = new AuditResultCode(9111, "PushExpiredFailure");
        public static readonly AuditResultCode PushBadTooEarly = new AuditResultCode(9118, "PushBadTooEarly");
        public static readonly AuditResultCode PushAutoCanceled = new AuditResultCode(9119, "PushAutoCanceled");
        public static readonly AuditResultCode SMSSendError = new AuditResultCode(9120, "SMSSendError");
        public static readonly AuditResultCode EmailSendError = new AuditResultCode(9121, "EmailSendError");
        public static readonly AuditResultCode SMSReceiveFailure = new AuditResultCode(9143, "SMSReceiveFailure");
        public static readonly AuditResultCode SessionTokenInvalid = new AuditResultCode(9123, "SessionTokenInvalid");
        public static readonly AuditResultCode PartnerUserSendPasswordEmailFailed = new AuditResultCode(9124, "PartnerUserSendPasswordEmailFailed");
        public static readonly AuditResultCode PartnerUserPasswordRecoveryTokenNotFound = new AuditResultCode(9125, "PartnerUserPasswordRecoveryTokenNotFound");
        public static readonly AuditResultCode PartnerUserPasswordRecoveryExpiredToken = new AuditResultCode(9126, "PartnerUserPasswordRecoveryExpiredToken");
        public static readonly AuditResultCode SyncUserFailed = new AuditResultCode(9127, "SyncUserFailed");
        public static readonly AuditResultCode SyncEventLogFailed = new AuditResultCode(9128, "SyncEventLogFailed");
        public static readonly AuditResultCode SyncEventLogNothingToSync = new AuditResultCode(9129, "SyncEventLogNothingToSync");
        public static readonly AuditResultCode RoleViolation = new AuditResultCode(9130, "RoleViolation");
        public static readonly AuditResultCode ApiAccessViolation = new AuditResultCode(9131, "ApiAccessViolation");
        /// <summary>
        /// 9045 and 9046 fall below the 9100 block, but they are plain members like the rest, and
        /// Find treats them no differently.
        /// </summary>
        public static readonly AuditResultCode Provisioned = new AuditResultCode(9046, "Provisioned");
        public static readonly AuditResultCode Reprovisioned = new AuditResultCode(9045, "Reprovisioned");
        public static readonly AuditResultCode PinResetMode = new AuditResultCode(9122, "PinResetMode");
        public static readonly AuditResultCode U2FSignatureInvalid = new AuditResultCode(9080, "U2FSignatureInvalid");
        public static readonly AuditResultCode U2FCounterInvalid = new AuditResultCode(9136, "U2FCounterInvalid");
        public static readonly AuditResultCode PartnerUserPasswordExpired = new AuditResultCode(9105, "PartnerUserPasswordExpired");
        public static readonly AuditResultCode PushDeclined = new AuditResultCode(9117, "PushDeclined");
        public static readonly AuditResultCode PushSendError = new AuditResultCode(9141, "PushSendError");
        public static readonly AuditResultCode NoKeysFound = new AuditResultCode(9091, "NoKeysFound");
        public static readonly AuditResultCode U2FNoUserPresence = new AuditResultCode(9097, "U2FNoUserPresence");
        // SAML identity provider (009): what a refused or failed SAML exchange records
        public static readonly AuditResultCode SSOAcsUrlMismatch = new AuditResultCode(9150, "SSOAcsUrlMismatch");
        public static readonly AuditResultCode SSOAuthnRequestSignatureInvalid = new AuditResultCode(9151, "SSOAuthnRequestSignatureInvalid");
        public static readonly AuditResultCode SSOAuthnRequestSignatureRequired = new AuditResultCode(9152, "SSOAuthnRequestSignatureRequired");
        public static readonly AuditResultCode SSOCertificateError = new AuditResultCode(9153, "SSOCertificateError");
        public static readonly AuditResultCode SSOLogoutDestinationMismatch = new AuditResultCode(9154, "SSOLogoutDestinationMismatch");
        public static readonly AuditResultCode SSOReplayAttackDetected = new AuditResultCode(9155, "SSOReplayAttackDetected");
        /// <summary>
        /// DatabaseError through SystemTrace share the 9900 block. DiagnosticTrace doubles as
        /// Find's fallback, so a row written with 9901 and a lookup of an unknown number both give
        /// this same instance.
        /// </summary>
        public static readonly AuditResultCode DatabaseError = new AuditResultCode(9900, "DatabaseError");
        public static readonly AuditResultCode DiagnosticTrace = new AuditResultCode(9901, "DiagnosticTrace");
        public static readonly AuditResultCode SystemTrace = new AuditResultCode(9902, "SystemTrace");
        // the SSO / identity-provider site
        public static readonly AuditResultCode PartnerUserLoginFailedInvalidDomain = new AuditResultCode(9144, "PartnerUserLoginFailedInvalidDomain");
        public static readonly AuditResultCode PartnerUserForgetPasswordFailed = new AuditResultCode(9145, "PartnerUserForgetPasswordFailed");
        public static readonly AuditResultCode SSOInternalError = new AuditResultCode(9146, "SSOInternalError");
        // the portal's sign-in, start and password recovery pages
        public static readonly AuditResultCode PartnerUserLoginAttemptedOTPByPass = new AuditResultCode(9160, "PartnerUserLoginAttemptedOTPByPass");
        public static readonly AuditResultCode PartnerUserLoginFailedInvalidOTP = new AuditResultCode(9161, "PartnerUserLoginFailedInvalidOTP");
        public static readonly AuditResultCode PartnerUserLoginFailedInvalidToken = new AuditResultCode(9162, "PartnerUserLoginFailedInvalidToken");
        public static readonly AuditResultCode PartnerUserPasswordRecoveryInvalidOrMissingMid = new AuditResultCode(9163, "PartnerUserPasswordRecoveryInvalidOrMissingMid");
        public static readonly AuditResultCode PartnerUserPasswordRecoveryInvalidOrMissingRid = new AuditResultCode(9164, "PartnerUserPasswordRecoveryInvalidOrMissingRid");
        /// <summary>
        /// The 9910–9912 codes belong with the 9900 block by number, even though they are declared
        /// after the portal codes.
        /// </summary>
        public static readonly AuditResultCode SystemTwoFactorNotSet = new AuditResultCode(9910, "SystemTwoFactorNotSet");
        public static readonly AuditResultCode SystemKeyProviderEnpointNotSet = new AuditResultCode(9911, "SystemKeyProviderEnpointNotSet");
        public static readonly AuditResultCode SystemConfigWarnings = new AuditResultCode(9912, "SystemConfigWarnings");
    }
}
