/*
 * Holds the WebAuthn string values that are compared with client data or sent in ceremony options,
 * together with the state numbers of FIDO2 rows and sessions.
 */
namespace CymeDor.Constants.FIDO2
{
    /// <summary>WebAuthn collected client data types.</summary>
    public static class ClientDataType
    {
        /// <summary>
        /// The type in the client data tells a registration ("webauthn.create") from an assertion
        /// ("webauthn.get").
        /// </summary>
        public const string WEBAUTHN_CREATE = "webauthn.create";
        public const string WEBAUTHN_GET = "webauthn.get";
    }

    /// <summary>
    /// "public-key" is the one credential type these values provide.
    /// </summary>
    public static class PublicKeyCredentialType
    {
        public const string PUBLIC_KEY = "public-key";
    }

    /// <summary>
    /// These are the attestation preferences a server can ask an authenticator for.
    /// </summary>
    public static class AttestationConveyancePreference
    {
        public const string NONE = "none";
        public const string INDIRECT = "indirect";
        public const string DIRECT = "direct";
    }

    /// <summary>
    /// These say how strongly the authenticator is asked to verify the user.
    /// </summary>
    public static class UserVerificationRequirement
    {
        public const string REQUIRED = "required";
        public const string PREFERRED = "preferred";
        public const string DISCOURAGED = "discouraged";
    }

    /// <summary>The attestation statement formats ("fmt") this server reads.</summary>
    public static class AttestationStatementFormat
    {
        /// <summary>
        /// AttestationObject chooses its statement class by comparing fmt with these four strings.
        /// </summary>
        public const string PACKED_ATTESTATION = "packed";
        public const string TPM_ATTESTATION = "tpm";
        public const string FIDO_U2F_ATTESTATION = "fido-u2f";
        public const string NONE_ATTESTATION = "none";
    }

    public static class TokenBindingStatus
    {
        public const string PRESENT = "present";
        public const string SUPPORTED = "supported";

        /// <summary>
        /// The comparison is ordinal and case-sensitive, so "Present" and null both fail.
        /// </summary>
        public static bool Valid(string status)
        {
            return status == PRESENT || status == SUPPORTED;
        }
    }

    /// <summary>What assertion/result/{sessionType} hands back after a good assertion.</summary>
    public static class SessionType
    {
        public const string LEGACY = "legacy";
        public const string JWT = "jwt";
        public const string NONE = "none";
    }

    /// <summary>State of a DeviceFIDOApp row.</summary>
    public enum DeviceFidoappState
    {
        /// <summary>
        /// A row stays Registering (0) until its ceremony completes and it becomes Registered (1).
        /// </summary>
        Registering = 0,
        Registered = 1
    }
}

namespace CymeDor.Constants.FIDO2
{
    /// <summary>PartnerUserSSOActivation.SecureSsoOption of a session a FIDO2 sign-in opens.</summary>
    public static class SsoOption
    {
        /// <summary>
        /// 0 gives the opened session no secure SSO option.
        /// </summary>
        public const int None = 0;
    }
}
