/*
 * Full basic attestation record whose IsValid override accepts any value, matching the base
 * default.
 */
namespace CymeDor.FIDO.UAF.TLV
{
    public class AttestationBasicFull : TlvAbstract
    {
        public AttestationBasicFull(ushort tag, ushort length, byte[] value) : base(tag, length, value)
        {
        }

        public override bool IsValid()
        {
            return true;
        }
    }

}
