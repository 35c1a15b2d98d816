using System;
using System.Security.Cryptography;
using System.Text;

namespace ElsaRix.DirectoryServices.Oidc
{
    /// <summary>
    /// Keeps an OIDC client's secret as a salted hash: a new random 16-byte salt per secret and
    /// HMAC-SHA256 of the secret keyed by that salt, both base64. The portal's secrets are 256
    /// random bits, so a keyed hash is enough; only the salt and hash are stored.
    /// </summary>
    public static class OidcClientSecret
    {
        private const int SaltLength = 16;

        /// <summary>Makes a new salt and the secret's hash under it.</summary>
        public static void CreateHash(string secret, out string salt, out string hash)
        {
            if (secret == null)
            {
                throw new ArgumentNullException(nameof(secret));
            }

            // a fresh salt from the system's random source
            byte[] saltBytes = new byte[SaltLength];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(saltBytes);
            }

            // the hash of the secret under that salt
            salt = Convert.ToBase64String(saltBytes);
            hash = Convert.ToBase64String(ComputeHash(secret, saltBytes));
        }

        /// <summary>True when the secret hashes, under the stored salt, to the stored hash.</summary>
        public static bool Verify(string secret, string salt, string hash)
        {
            // nothing stored or nothing presented verifies nothing
            if (string.IsNullOrEmpty(secret) || string.IsNullOrEmpty(salt) || string.IsNullOrEmpty(hash))
            {
                return false;
            }

            byte[] saltBytes;
            byte[] expected;
            try
            {
                saltBytes = Convert.FromBase64String(salt);
                expected = Convert.FromBase64String(hash);
            }
            catch (FormatException)
            {
                return false;
            }

            // compare every byte, so the time taken does not tell where a difference lies
            byte[] actual = ComputeHash(secret, saltBytes);
            if (actual.Length != expected.Length)
            {
                return false;
            }
            int difference = 0;
            for (int i = 0; i < actual.Length; i++)
            {
                difference |= actual[i] ^ expected[i];
            }
            return difference == 0;
        }

        /// <summary>HMAC-SHA256 of the secret's UTF-8 bytes, keyed by the salt.</summary>
        private static byte[] ComputeHash(string secret, byte[] saltBytes)
        {
            using (HMACSHA256 hmac = new HMACSHA256(saltBytes))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(secret));
            }
        }
    }
}
