/*
 * Carries the parts of a sign-in assertion reply: parsed client data, authenticator data, the
 * signature and the user handle, the last two as base64url data.
 */
using ElsaRix.JSON.Type;

namespace CymeDor.FIDO.FIDO2
{
    public class ServerAuthenticatorAssertionResponse : ServerAuthenticatorResponse
    {
        public CollectedClientData ClientDataJSON { get; set; }
        public AuthenticatorData AuthenticatorData { get; set; }
        public Base64UrlData Signature { get; set; }
        public Base64UrlData UserHandle { get; set; }

        public ServerAuthenticatorAssertionResponse() { }
    }
}
