namespace CymeDor.FIDO.UAF.TLV
{
    /// <summary>
    /// Key handle identifier record.
    /// </summary>
    public class KeyId : TlvAbstract
    {
        public KeyId(ushort tag, ushort length, byte[] value) : base(tag, length, value)
        {
        }
    }
}
