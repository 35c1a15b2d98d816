/*
 * Public key record; stores raw bytes without parsing or checks.
 */
namespace CymeDor.FIDO.UAF.TLV
{
    public class PubKey : TlvAbstract
    {
        public PubKey(ushort tag, ushort length, byte[] value) : base(tag, length, value)
        {
        }
    }
}
