namespace SyleLioClassLib.Crypto
{
    /// <summary>
    /// The product's OATH code (003's DalsaRo.Crypto.OathAuthenticationApi, linked into this
    /// library) as the object the sign-in pages hand to AuthServerApi.CalculateServerChallenge.
    /// </summary>
    public class OathAuthenticationApi
    {
        /// <summary>The OCRA response of the suite to a question (RFC 6287).</summary>
        public string GenerateOcra(DalsaRo.Crypto.KeyManagement km, string ocraSuite, string key, string counter, string question, string password,
            string sessionInformation, string timeStamp)
        {
            return DalsaRo.Crypto.OathAuthenticationApi.GenerateOcra(km, ocraSuite, key, counter, question, password, sessionInformation, timeStamp);
        }
    }
}
