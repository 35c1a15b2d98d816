/*
 * Signed data record; stores tag, length and bytes unparsed.
 */
namespace CymeDor.FIDO.UAF.TLV
{
    public class SignedData : TlvAbstract
    {
        public SignedData(ushort tag, ushort length, byte[] value) : base(tag, length, value)
        {
        }
    }
}
