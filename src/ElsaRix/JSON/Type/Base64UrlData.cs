/*
 * Holds bytes that travel in JSON as base64url strings, converted by DataJsonConverter through the
 * attribute. The constructors and Base64UrlEncoded all go through the Bytes setter, so only bytes
 * are stored and the text form is computed on each read. The length bounds are checked only when
 * Bytes is set; changing them later does not recheck bytes already held.
 */
using System;
using System.Security.Cryptography;

namespace ElsaRix.JSON.Type
{
    /// <summary>
    /// Binary data that travels in JSON as a Base64Url string (RFC 4648, section 5, no padding).
    /// A subclass may bound the byte length with MinByteLength / MaxByteLength.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(DataJsonConverter<Base64UrlData>))]
    public class Base64UrlData
    {
        private byte[] _bytes;

        public int MinByteLength { get; set; }

        public int MaxByteLength { get; set; } = int.MaxValue;

        public Base64UrlData() { }

        public Base64UrlData(byte[] bytes)
        {
            Bytes = bytes;
        }

        public Base64UrlData(string base64UrlData)
        {
            Base64UrlEncoded = base64UrlData;
        }

        public byte[] Bytes
        {
            get => _bytes;
            set
            {
                // Null skips the check, so the data can be cleared. For example, with
                // MinByteLength 16, a 15-byte array throws and the old bytes stay.
                if (value != null && (value.Length < MinByteLength || value.Length > MaxByteLength))
                {
                    throw new ArgumentException($"Data must be {MinByteLength} to {MaxByteLength} bytes long.");
                }
                _bytes = value;
            }
        }

        public string Base64UrlEncoded
        {
            // Encoded anew on every read. For example, 16 bytes give 24 base64 characters, which
            // become 22 once the "==" is trimmed.
            get => _bytes == null ? null : Encode(_bytes);
            set => Bytes = value == null ? null : Decode(value);
        }

        /// <summary>
        /// Fills the given number of bytes from the system random source, under the default bounds
        /// of 0 to int.MaxValue. A negative length throws when the array is allocated.
        /// </summary>
        public static Base64UrlData Random(int length)
        {
            var bytes = new byte[length];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return new Base64UrlData(bytes);
        }

        public static string Encode(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] Decode(string base64Url)
        {
            // Unlike Base64Url.Decode, surrounding whitespace is trimmed first; padding is
            // restored the same way.
            string s = base64Url.Trim().Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }

        public override string ToString()
        {
            return Base64UrlEncoded;
        }
    }

    public static class Base64UrlDataExtensions
    {
        /// <summary>True for no data object, or one without bytes (null-safe, so a missing JSON member counts as empty).</summary>
        public static bool IsNullOrEmpty(this Base64UrlData data)
        {
            return data == null || data.Bytes == null || data.Bytes.Length == 0;
        }
    }
}
