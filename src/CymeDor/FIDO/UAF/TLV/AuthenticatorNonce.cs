/*
 * Authenticator nonce record; keeps tag, length and value as given.
 */
namespace CymeDor.FIDO.UAF.TLV
{
    public class AuthenticatorNonce : TlvAbstract
    {
        public AuthenticatorNonce(ushort tag, ushort length, byte[] value) : base(tag, length, value)
        {
        }
    }
}
