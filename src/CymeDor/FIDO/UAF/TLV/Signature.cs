/*
 * Signature record holding raw bytes; IsValid keeps the base default.
 */
namespace CymeDor.FIDO.UAF.TLV
{
    public class Signature : TlvAbstract
    {
        public Signature(ushort tag, ushort length, byte[] value) : base(tag, length, value)
        {
        }
    }
}
