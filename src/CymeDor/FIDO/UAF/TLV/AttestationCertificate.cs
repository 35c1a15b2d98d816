/*
 * Attestation certificate record; stores the raw bytes and reports valid without inspecting them.
 */
namespace CymeDor.FIDO.UAF.TLV
{
    public class AttestationCertificate : TlvAbstract
    {
        public AttestationCertificate(ushort tag, ushort length, byte[] value) : base(tag, length, value)
        {
        }

        public override bool IsValid()
        {
            return true;
        }
    }

}
