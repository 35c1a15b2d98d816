using System;

namespace SyleLioClassLib.Utility
{
    /// <summary>A SAML sign-in session the IdP opened at a service provider, kept for single logout.</summary>
    public class SamlSessionInfo
    {
        /// <summary>The AuthnStatement's SessionIndex: the key a LogoutRequest names.</summary>
        public string SessionIndex { get; set; }

        /// <summary>The user's login name.</summary>
        public string UserId { get; set; }

        public int PartnerUserId { get; set; }
        public int? PartnerId { get; set; }

        /// <summary>The service provider's entity ID (its issuer).</summary>
        public string SpEntityId { get; set; }

        public string NameId { get; set; }
        public string NameIdFormat { get; set; }
        public string SpLogoutUrl { get; set; }

        /// <summary>The ID of the AuthnRequest answered (null for IdP-initiated sign-in).</summary>
        public string AuthnRequestId { get; set; }

        public DateTime CreatedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
    }
}
