/*
 * Wraps a credential's raw identifier as base64url data, built either from bytes or from
 * already-encoded text.
 */
using ElsaRix.JSON.Type;

namespace CymeDor.FIDO.FIDO2
{
    public class RawId : Base64UrlData
    {
        public RawId() { }
        public RawId(byte[] bytes): base(bytes) { }
        public RawId(string base64UrlData): base(base64UrlData) { }
    }
}
