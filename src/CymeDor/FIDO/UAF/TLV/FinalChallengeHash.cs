/*
 * Final challenge hash record; adds no fields or validation.
 */
namespace CymeDor.FIDO.UAF.TLV
{
    public class FinalChallengeHash : TlvAbstract
    {
        public FinalChallengeHash(ushort tag, ushort length, byte[] value) : base(tag, length, value)
        {
        }
    }
}
