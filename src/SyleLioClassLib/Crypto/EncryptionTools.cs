using System.Security.Cryptography;
using System.Text;
using SyleLioClassLib.Configuration;

namespace SyleLioClassLib.Crypto
{
    /// <summary>Signatures the server puts into links it mails (password recovery): keyed by the server's key, so only it can make them.</summary>
    public static class EncryptionTools
    {
        /// <summary>base64url(HMAC-SHA256 of the text, keyed by appSetting System.Key).</summary>
        public static string CreateSignature(string text)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(SyleLioConfiguration.GetAppSetting("System.Key") ?? string.Empty)))
            {
                return AuthServerApi.B64Url(hmac.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty)));
            }
        }
    }
}
