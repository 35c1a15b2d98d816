/*
 * Holds the numeric type, severity, action and result values that FIDO2 registration and
 * authentication write into audit records. The two enums take their members from these constants,
 * so an enum value and its constant hold the same number.
 */
namespace CymeDor.Constants.FIDO2
{
    /// <summary>Audit record values written by the FIDO2 ceremonies.</summary>
    public static class Audit
    {
        public const int TYPE_ACTIVITY = 1;
        public const int TYPE_ERROR = 2;

        public const int SEVERITY_INFO = 1;
        public const int SEVERITY_WARNING = 2;
        public const int SEVERITY_ERROR = 3;

        /// <summary>
        /// The FIDO2 actions use 70 to 72.
        /// </summary>
        public const int ACTION_REGISTER_SECURITY_KEY_VALIDATE = 70;
        public const int ACTION_REGISTER_SECURITY_KEY_COMPLETE = 71;
        public const int ACTION_AUTHENTICATION_HARDWARE_TOKEN_VALIDATE = 72;

        public const int CODE_SUCCESS = 0;
        /// <summary>
        /// Failure codes start at 9001, and 0 means success.
        /// </summary>
        public const int CODE_AUTHENTICATION_FAILURE = 9001;
        public const int CODE_AUTHORIZATION_FAILURE = 9002;
        public const int CODE_INVALID_DEVICE_STATE = 9003;
        public const int CODE_INVALID_TENANT = 9004;
        public const int CODE_INVALID_CHALLENGE = 9005;
        public const int CODE_CREDENTIAL_NOT_PRESENT = 9006;
    }
}

namespace CymeDor.Constants.FIDO2
{
    /// <summary>PartnerUserAudit.Action of a FIDO2 registration.</summary>
    public enum AuditTypeAction
    {
        /// <summary>
        /// UserRegistration is therefore 70, the number of the validate step of registration.
        /// </summary>
        UserRegistration = Audit.ACTION_REGISTER_SECURITY_KEY_VALIDATE
    }

    /// <summary>PartnerUserAudit.Severity of a FIDO2 registration record.</summary>
    public enum AuditTypeSeverity
    {
        /// <summary>
        /// Error is therefore 3.
        /// </summary>
        Error = Audit.SEVERITY_ERROR
    }
}
