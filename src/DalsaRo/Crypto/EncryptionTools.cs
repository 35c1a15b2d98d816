using System.Security.Cryptography;
using System.Text;

namespace DalsaRo.Crypto;

public static class EncryptionTools
{
    /// <summary>
    /// Base64Url (no padding) of the SHA-256 of the UTF-8 message. The message carries a shared
    /// secret, so only a holder of that secret can produce the same value.
    /// </summary>
    public static string CreateSignature(string message)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(message ?? string.Empty));
        return Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
