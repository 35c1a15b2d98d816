/*
 * ECDAA attestation record; inherits base behavior, so IsValid always returns true.
 */
namespace CymeDor.FIDO.UAF.TLV
{
    public class AttestationEcdaa : TlvAbstract
    {
        public AttestationEcdaa(ushort tag, ushort length, byte[] value) : base(tag, length, value)
        {
        }
    }
}
