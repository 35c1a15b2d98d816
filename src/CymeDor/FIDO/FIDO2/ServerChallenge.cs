/*
 * Base64url challenge data; only the parameterless constructor here assigns the 8 to 64 byte
 * length limits.
 */
using ElsaRix.JSON.Type;

namespace CymeDor.FIDO.FIDO2
{
    public class ServerChallenge : Base64UrlData
    {
        public ServerChallenge()
        {
            MinByteLength = 8;
            MaxByteLength = 64;
        }

        public ServerChallenge(byte[] bytes): base(bytes) { }
        public ServerChallenge(string base64UrlData): base(base64UrlData) { }
    }
}
