using ElsaRix.JSON.Type;

namespace FIDO.Common
{
    /// <summary>Identifies one pending U2F registration or sign ceremony.</summary>
    public static class SessionId
    {
        public const int ByteLength = 32;

        /// <summary>A new random session id, Base64Url encoded.</summary>
        public static string Generate()
        {
            return Base64UrlData.Random(ByteLength).Base64UrlEncoded;
        }
    }
}
