/*
 * Holds a token binding's status text and its id, which is kept as Base64UrlData.
 */
using ElsaRix.JSON.Type;

namespace CymeDor.FIDO.FIDO2
{
    public class TokenBinding
    {
        private string status;
        private Base64UrlData id;

        public string Status { get => status; set => status = value; }
        public Base64UrlData Id { get => id; set => id = value; }
    }
}
