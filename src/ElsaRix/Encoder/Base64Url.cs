/*
 * Converts bytes to and from unpadded base64url. Encoding swaps '+' and '/' for '-' and '_' and
 * drops the '=' padding. Decoding reverses both before the standard decoder runs.
 */
using System;
using System.Text;

namespace ElsaRix.Encoder
{
    /// <summary>
    /// Base64url (RFC 4648 section 5) without padding, as JWS segments and JWK members use it.
    /// </summary>
    public static class Base64Url
    {
        public static string Encode(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] Decode(string text)
        {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            // Restores the dropped padding. For example, 16 bytes encode to 24 characters ending
            // in "==", which are trimmed to 22; 22 % 4 is 2, so "==" is added back. A remainder of
            // 1 is left alone, and FromBase64String then throws.
            switch (base64.Length % 4)
            {
                case 2:
                    base64 += "==";
                    break;
                case 3:
                    base64 += "=";
                    break;
            }

            return Convert.FromBase64String(base64);
        }

        public static string DecodeToString(string text)
        {
            return Encoding.UTF8.GetString(Decode(text));
        }
    }
}
