using DalsaRo.Crypto;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;

namespace SyleLioClassLib
{
    /// <summary>What the SSO site's sign-in pages call beside the AuthServer API's own jobs.</summary>
    public partial class AuthServerApi
    {
        /// <summary>The name of the caller written into the audit rows of its calls (the site that signs users in).</summary>
        public string ApiKeyName
        {
            get
            {
                return _apiKeyName;
            }
            set
            {
                _apiKeyName = value;
            }
        }

        /// <summary>
        /// OCRA mutual authentication: the code the sign-in page shows for the user's OCRA token to
        /// check the server (as CreateServerChallenge's OcraServerCode), computed with oathApi; empty
        /// when the token is no OCRA token or lacks its challenge keys.
        /// </summary>
        public string CalculateServerChallenge(KeyProviderInfo keys, TableDevice device, Crypto.OathAuthenticationApi oathApi)
        {
            // an OCRA token with both challenge keys
            if (!IsOcra(device) || device.SecretKeyChallengeClient.IsNullOrEmpty() || device.SecretKeyChallengeServer.IsNullOrEmpty())
            {
                return string.Empty;
            }

            // the question: the codes of the client and server challenge keys at this time step
            KeyManagement km = keys.KeyManagement();
            long step = TimeCounter(device);
            string clientCode = OathAuthenticationApi.Hotp(km, HexBytes(device.SecretKeyChallengeClient), step, false, 10, OathAuthenticationApi.OTPShaEnum.Sha1);
            string serverCode = OathAuthenticationApi.Hotp(km, HexBytes(device.SecretKeyChallengeServer), step, false, 10, OathAuthenticationApi.OTPShaEnum.Sha1);

            // the token's answer to it, as OcraCode computes the server's
            return oathApi.GenerateOcra(km, "OCRA-1:HOTP-SHA1-" + Digits(device) + ":QN10", device.SecretKey, string.Empty,
                clientCode + serverCode, string.Empty, string.Empty, string.Empty);
        }
    }
}
