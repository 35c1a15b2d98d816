using System.Text;
using ElsaRix.JSON.Type;
using SolvoVex.Entity;

namespace CymeDor.FIDO.FIDO2
{
    /// <summary>The WebAuthn user handle: the user's tenant and id, so it holds no personal data.</summary>
    public class UserId : Base64UrlData
    {
        public UserId() { }

        public UserId(PartnerUser user) : base(Encoding.UTF8.GetBytes($"{user.PartnerId}:{user.Id}")) { }
    }
}
