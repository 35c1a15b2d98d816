using ElsaRix.JSON.Type;

namespace CymeDor.FIDO.UAF.TLV
{
    /// <summary>
    /// Key handle identifier record. Outside a TLV list it stands for a key id alone, shown in
    /// its Base64Url form (the form DeviceFIDOApp.KeyHandleB64 holds).
    /// </summary>
    public class KeyId : TlvAbstract
    {
        public KeyId(ushort tag, ushort length, byte[] value) : base(tag, length, value)
        {
        }

        public KeyId() : this(new byte[0])
        {
        }

        public KeyId(byte[] value) : base((ushort)Utility.TagId.KEYID, (ushort)value.Length, value)
        {
        }

        public KeyId(string base64UrlKeyId) : this(base64UrlKeyId == null ? new byte[0] : Base64UrlData.Decode(base64UrlKeyId))
        {
        }

        public string Base64UrlEncoded => Base64UrlData.Encode(Value);

        public override string ToString() => Base64UrlEncoded;
    }
}
