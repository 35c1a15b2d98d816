/*
 * Surrogate basic attestation record; its IsValid override returns true for any content or length.
 */
namespace CymeDor.FIDO.UAF.TLV
{
    public class AttestationBasicSurrogate : TlvAbstract
    {
        public AttestationBasicSurrogate(ushort tag, ushort length, byte[] value) : base(tag, length, value)
        {
        }

        public override bool IsValid()
        {
            return true;
        }
    }

}
