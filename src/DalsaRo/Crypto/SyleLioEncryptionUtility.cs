/*
 * Computes HMAC and SHA digests over byte arrays or strings. String overloads encode the text and
 * pass the bytes on to the byte overloads. HMAC-SHA1, HMAC-SHA256, HMAC-SHA512 and SHA1 use ASCII;
 * SHA-256, SHA-384, SHA-512 and the salted overloads use UTF-8. For HMAC-SHA256 and HMAC-SHA512,
 * the fips flag chooses between the ShaHmac256/ShaHmac512 wrappers and the framework classes. The
 * salted variants hash the text bytes followed by the salt.
 */
using System.Security.Cryptography;
using System.Text;

namespace DalsaRo.Crypto;

public static class SyleLioEncryptionUtility
{
    public static byte[]? CreateHmacsha1Hash(byte[] keyBytes, byte[] text)
    {
        var hmaC = new HMACSHA1(keyBytes);
        return hmaC.ComputeHash(text);
    }

    public static byte[]? CreateHmacsha1Hash(byte[] key, string text)
    {
        // ASCIIEncoding replaces each non-ASCII character with '?', so "é" and "?" produce the
        // same MAC.
        var encoding = new ASCIIEncoding();
        var textBytes = encoding.GetBytes(text);
        return CreateHmacsha1Hash(key, textBytes);
    }

    public static byte[]? CreateHmacsha256Hash(byte[] keyBytes, byte[] text, bool fips = true)
    {
        // With fips set, the wrapper runs the hash. Without it, HMACSHA256 is used directly; both
        // compute the same HMAC-SHA256 for the same key and data.
        if (fips)
        {
            var hmaC = new ShaHmac256(keyBytes);
            return hmaC.ComputeHash(text);
        }
        else
        {
            var hmaC = new HMACSHA256(keyBytes);
            return hmaC.ComputeHash(text);
        }
    }

    public static byte[]? CreateHmacsha256Hash(byte[] keyBytes, string text, bool fips = true)
    {
        var encoding = new ASCIIEncoding();
        var textBytes = encoding.GetBytes(text);
        return CreateHmacsha256Hash(keyBytes, textBytes, fips);
    }

    /// <summary>
    /// Same choice as the SHA-256 variant, with ShaHmac512 in the fips branch.
    /// </summary>
    public static byte[]? CreateHmacsha512Hash(byte[] keyBytes, byte[] text, bool fips = true)
    {
        if (fips)
        {
            var hmaC = new ShaHmac512(keyBytes);
            return hmaC.ComputeHash(text);
        }
        else
        {
            var hmaC = new HMACSHA512(keyBytes);
            return hmaC.ComputeHash(text);
        }
    }

    public static byte[]? CreateHmacsha512Hash(byte[] keyBytes, string text, bool fips = true)
    {
        var encoding = new ASCIIEncoding();
        var textBytes = encoding.GetBytes(text);
        return CreateHmacsha512Hash(keyBytes, textBytes, fips);
    }

    /// <summary>
    /// Both branches run the same SHA1.Create code, so the fips flag does not change the digest.
    /// The same holds for the SHA-256, SHA-384 and SHA-512 byte overloads below.
    /// </summary>
    private static byte[]? CreateSha1Hash(byte[] ba, bool fips = true)
    {
        if (fips)
        {
            var hasher = SHA1.Create();
            return hasher.ComputeHash(ba);
        }
        else
        {
            var hasher = SHA1.Create();
            return hasher.ComputeHash(ba);
        }
    }

    public static byte[]? CreateSha1Hash(string text, bool fips = true)
    {
        var encoding = new ASCIIEncoding();
        var textBytes = encoding.GetBytes(text);
        return CreateSha1Hash(textBytes, fips);
    }

    public static byte[]? CreateSha256Hash(byte[] ba, bool fips = true)
    {
        if (fips)
        {
            var hasher = SHA256.Create();
            return hasher.ComputeHash(ba);
        }
        else
        {
            var hasher = SHA256.Create();
            return hasher.ComputeHash(ba);
        }
    }

    public static byte[]? CreateSha256Hash(string text, bool fips = true)
    {
        // UTF-8 here means the same text hashed by this method and by the ASCII-based overloads
        // differs whenever it contains non-ASCII characters.
        var encoding = new UTF8Encoding();
        var textBytes = encoding.GetBytes(text);
        return CreateSha256Hash(textBytes, fips);
    }

    public static byte[]? CreateSha384Hash(byte[] ba, bool fips = true)
    {
        if (fips)
        {
            var hasher = SHA384.Create();
            return hasher.ComputeHash(ba);
        }
        else
        {
            var hasher = SHA384.Create();
            return hasher.ComputeHash(ba);
        }
    }

    public static byte[]? CreateSha384Hash(string text, bool fips = true)
    {
        var encoding = new UTF8Encoding();
        var textBytes = encoding.GetBytes(text);
        return CreateSha384Hash(textBytes, fips);
    }

    public static byte[]? CreateSha512Hash(string text, bool fips = true)
    {
        var encoding = new UTF8Encoding();
        var textBytes = encoding.GetBytes(text);
        return CreateSha512Hash(textBytes, fips);
    }

    public static byte[]? CreateSha512Hash(byte[] ba, bool fips = true)
    {
        if (fips)
        {
            var hasher = SHA512.Create();
            return hasher.ComputeHash(ba);
        }
        else
        {
            var hasher = SHA512.Create();
            return hasher.ComputeHash(ba);
        }
    }


    // salt hash
    public static byte[]? CreateSsha256Hash(string text, byte[] hashSalt, bool fips = true)
    {
        // UTF-8 keeps each non-ASCII character's own bytes; ASCII text gives the same bytes as before
        var encoding = new UTF8Encoding();
        var textBytes = encoding.GetBytes(text);
        // The buffer is text bytes then salt bytes. Example: text "ab" with salt {0x01, 0x02}
        // hashes 61 62 01 02. A null salt throws on hashSalt.Length.
        var combinedBytes = new byte[textBytes.Length + hashSalt.Length];
        Buffer.BlockCopy(textBytes, 0, combinedBytes, 0, textBytes.Length);
        Buffer.BlockCopy(hashSalt, 0, combinedBytes, textBytes.Length, hashSalt.Length);
        return CreateSha256Hash(combinedBytes, fips);
    }

    /// <summary>
    /// Same layout as the SHA-256 salted form: text bytes then salt, hashed with SHA-384.
    /// </summary>
    public static byte[]? CreateSsha384Hash(string text, byte[] hashSalt, bool fips = true)
    {
        var encoding = new UTF8Encoding();
        var textBytes = encoding.GetBytes(text);
        var combinedBytes = new byte[textBytes.Length + hashSalt.Length];
        Buffer.BlockCopy(textBytes, 0, combinedBytes, 0, textBytes.Length);
        Buffer.BlockCopy(hashSalt, 0, combinedBytes, textBytes.Length, hashSalt.Length);
        return CreateSha384Hash(combinedBytes, fips);
    }

    /// <summary>
    /// Same layout again, hashed with SHA-512. Swapping text and salt order would give a different
    /// digest.
    /// </summary>
    public static byte[]? CreateSsha512Hash(string text, byte[] hashSalt, bool fips = true)
    {
        var encoding = new UTF8Encoding();
        var textBytes = encoding.GetBytes(text);
        var combinedBytes = new byte[textBytes.Length + hashSalt.Length];
        Buffer.BlockCopy(textBytes, 0, combinedBytes, 0, textBytes.Length);
        Buffer.BlockCopy(hashSalt, 0, combinedBytes, textBytes.Length, hashSalt.Length);
        return CreateSha512Hash(combinedBytes, fips);
    }
}
