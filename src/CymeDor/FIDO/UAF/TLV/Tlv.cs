/*
 * Plain concrete record with no behavior beyond the base class.
 */
namespace CymeDor.FIDO.UAF.TLV
{
    public class Tlv : TlvAbstract
    {
        public Tlv(ushort tag, ushort length, byte[] value) : base(tag, length, value)
        {
        }
    }

}
