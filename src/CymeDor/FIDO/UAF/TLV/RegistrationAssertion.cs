/*
 * Registration assertion record; adds nothing beyond the base class.
 */
namespace CymeDor.FIDO.UAF.TLV
{
    public class RegistrationAssertion : TlvAbstract
    {
        public RegistrationAssertion(ushort tag, ushort length, byte[] value) : base(tag, length, value)
        {
        }
    }
}
