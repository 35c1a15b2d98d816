using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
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

        /// <summary>
        /// The challenge of a matrix card: three cells of its grid (row letter and column number,
        /// e.g. "B3 D1 A4"), given in challenge and returned. Their values, joined, become the card's
        /// temporary code, which the next ValidateOtp takes once within five minutes. Empty when the
        /// card has no grid or the database can't be reached.
        /// </summary>
        public string CalculateServerChallengeMatrix(TableDevice device, ref string challenge)
        {
            // the card's grid: values row by row, a row letter each
            if (device.MatrixCardValue.IsNullOrEmpty() || device.MatrixRowHeader.IsNullOrEmpty() || device.MatrixRows.GetValueOrDefault() < 1
                || device.MatrixColumns.GetValueOrDefault() < 1)
            {
                return string.Empty;
            }
            string[] values = device.MatrixCardValue.Split('-');
            int columns = device.MatrixColumns.Value;
            int cellCount = Math.Min(values.Length, Math.Min(device.MatrixRows.Value, device.MatrixRowHeader.Length) * columns);

            // three cells picked at random, and the answer they make
            List<string> cells = new List<string>();
            StringBuilder answer = new StringBuilder();
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                byte[] bytes = new byte[4];
                for (int i = 0; i < 3; i++)
                {
                    random.GetBytes(bytes);
                    int index = (int)(BitConverter.ToUInt32(bytes, 0) % (uint)cellCount);
                    cells.Add(device.MatrixRowHeader[index / columns] + (index % columns + 1).ToString());
                    answer.Append(values[index].Trim());
                }
            }

            // the answer is kept as the card's temporary code
            Connection conn = new Connection();
            try
            {
                if (!conn.Connect(false))
                {
                    return string.Empty;
                }
                conn.Execute("UPDATE [Device] SET [TempOTP]=@p0, [TempOTP Expiration Date]=@p1 WHERE [Id]=@p2", answer.ToString(), DateTime.Now.AddMinutes(5), device.Id);
            }
            finally
            {
                conn.CloseConnection();
            }
            challenge = string.Join(" ", cells);
            return challenge;
        }
    }
}
