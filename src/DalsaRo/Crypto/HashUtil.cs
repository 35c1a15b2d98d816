using System.Security.Cryptography;
using System.Text;

namespace DalsaRo.Crypto;

/// <summary>
/// The hashes of passwords and FIDO data, as SyleLioEncryptionUtility computes them (UTF-8 text,
/// the same bytes as ASCII for ASCII text; the salted SSHA forms hash the text followed by the salt).
/// </summary>
public static class HashUtil
{
    public static byte[] CreateSHA256Hash(byte[] data) => SyleLioEncryptionUtility.CreateSha256Hash(data);

    public static byte[] CreateSHA256Hash(string text) => SyleLioEncryptionUtility.CreateSha256Hash(text);

    public static byte[] CreateSha384Hash(string text) => SyleLioEncryptionUtility.CreateSha384Hash(text);

    public static byte[] CreateSha512Hash(string text) => SyleLioEncryptionUtility.CreateSha512Hash(text);

    public static byte[] CreateSSHA256Hash(string text, byte[] salt) => SyleLioEncryptionUtility.CreateSsha256Hash(text, salt);

    public static byte[] CreateSsha384Hash(string text, byte[] salt) => SyleLioEncryptionUtility.CreateSsha384Hash(text, salt);

    public static byte[] CreateSsha512Hash(string text, byte[] salt) => SyleLioEncryptionUtility.CreateSsha512Hash(text, salt);

    public static byte[] CreateMd5Hash(string text) => MD5.HashData(Encoding.UTF8.GetBytes(text));
}
