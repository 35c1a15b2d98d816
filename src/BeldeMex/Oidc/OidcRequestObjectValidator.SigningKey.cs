using System;
using System.Linq;
using System.Security.Cryptography;
using ElsaRix.Encoder;
using Newtonsoft.Json.Linq;

namespace BeldeMex.Oidc
{
    /// <summary>The other half of the request-object validator: the client's signing key out of its JWKS.</summary>
    internal static partial class OidcRequestObjectValidator
    {
        /// <summary>
        /// The RSA public key of the client's JWKS with this kid. A kid missing from the cached copy is looked up
        /// once more in a fresh copy, so a client's new key is found before the cache expires.
        /// </summary>
        private static RSAParameters GetSigningKey(string jwksUri, string kid)
        {
            // the cached keys first, then the keys fetched afresh
            JToken key = FindKey(GetJwks(jwksUri), kid) ?? FindKey(RefreshJwks(jwksUri), kid);
            if (key == null)
            {
                throw new OidcRequestObjectException("No signing key with kid '" + kid + "' was found in the client JWKS.");
            }

            // an RSA key with its modulus and exponent
            string modulus = (string)key["n"];
            string exponent = (string)key["e"];
            if (!string.Equals((string)key["kty"], "RSA", StringComparison.Ordinal) || string.IsNullOrEmpty(modulus) || string.IsNullOrEmpty(exponent))
            {
                throw new OidcRequestObjectException("The client signing key '" + kid + "' is not an RSA key with its parameters.");
            }
            return new RSAParameters
            {
                Modulus = Base64Url.Decode(modulus),
                Exponent = Base64Url.Decode(exponent)
            };
        }

        /// <summary>The key of the JWKS with this kid, or null.</summary>
        private static JToken FindKey(JObject jwks, string kid)
        {
            JArray keys = jwks["keys"] as JArray;
            if (keys == null)
            {
                return null;
            }
            return keys.FirstOrDefault(key => string.Equals((string)key["kid"], kid, StringComparison.Ordinal));
        }
    }
}
