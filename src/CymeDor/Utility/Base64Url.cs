/*
 * Converts between bytes and unpadded URL-safe Base64, and reads JSON objects carried in that
 * form; Decode restores the '=' padding that Encode strips.
 */
using System.Text;
using Newtonsoft.Json;

namespace CymeDor.Utility;

/// <summary>
/// Base64Url (RFC 4648 section 5) without padding.
/// </summary>
public static class Base64Url
{
    public static string Encode(byte[] data)
    {
        return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>Encodes the UTF-8 bytes of the text.</summary>
    public static string Encode(string text)
    {
        return Encode(Encoding.UTF8.GetBytes(text));
    }

    public static byte[] Decode(string text)
    {
        var s = text.Trim().Replace('-', '+').Replace('_', '/');
        // The padding count is (4 - length % 4) % 4: a 22-character string gets two '=' to reach
        // 24, and a 24-character one gets none. A length with remainder 1 is never valid, so
        // FromBase64String throws FormatException.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    public static bool IsBase64UrlEncoded(string text)
    {
        // This rejects '+', '/', '=' and whitespace up front, even though Decode on its own would
        // accept them.
        if (string.IsNullOrEmpty(text) || text.Any(c => !(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_')))
        {
            return false;
        }
        try
        {
            Decode(text);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads an object from Base64Url-encoded UTF-8 JSON.
    /// </summary>
    public static T DecodeEncodedJson<T>(string text)
    {
        return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(Decode(text)));
    }
}
