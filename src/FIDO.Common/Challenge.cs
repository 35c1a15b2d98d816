/*
 * A U2F or UAF challenge kept as Base64UrlData. It can be made from bytes, from Base64Url text, or
 * by Generate from Random(32).
 */
using ElsaRix.JSON.Type;

namespace FIDO.Common
{
    /// <summary>A random U2F / UAF challenge (32 bytes), sent Base64Url encoded.</summary>
    public class Challenge : Base64UrlData
    {
        public const int ByteLength = 32;

        public Challenge() { }

        public Challenge(byte[] bytes) : base(bytes) { }

        public Challenge(string base64UrlData) : base(base64UrlData) { }

        public static Challenge Generate()
        {
            // Rewraps the bytes so that Generate returns a Challenge rather than the base type.
            return new Challenge(Random(ByteLength).Bytes);
        }
    }
}
