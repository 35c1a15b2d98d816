/*
 * Authentication assertion record with no parsing or checks of its own.
 */
namespace CymeDor.FIDO.UAF.TLV
{
    public class AuthenticationAssertion : TlvAbstract
    {
        public AuthenticationAssertion(ushort tag, ushort length, byte[] value) : base(tag, length, value)
        {
        }
    }
}
