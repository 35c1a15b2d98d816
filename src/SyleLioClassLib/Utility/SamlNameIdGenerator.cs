using System;
using System.Security.Cryptography;
using System.Text;
using SyleLioClassLib.Configuration;

namespace SyleLioClassLib.Utility
{
    /// <summary>Opaque SAML NameIDs: persistent (the same for a user at one service provider) and transient (new each time).</summary>
    public static class SamlNameIdGenerator
    {
        /// <summary>
        /// HMAC-SHA256 of tenant, user and SP entity ID under the server's salt (appSettings System.Salt), in hex:
        /// stable for the pair, different at each service provider, and not guessable from the user's id.
        /// </summary>
        public static string GeneratePersistentNameId(int partnerId, int partnerUserId, string spIssuer)
        {
            byte[] key = Encoding.UTF8.GetBytes(SyleLioConfiguration.GetAppSetting("System.Salt") ?? string.Empty);
            using (HMACSHA256 hmac = new HMACSHA256(key))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(partnerId + "|" + partnerUserId + "|" + spIssuer));
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>A random identifier (128 bits) for one sign-in.</summary>
        public static string GenerateTransientNameId()
        {
            byte[] random = new byte[16];
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
            {
                generator.GetBytes(random);
            }
            return "_" + BitConverter.ToString(random).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
