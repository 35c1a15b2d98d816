using ElsaRix.DirectoryServices.EntraId.Eam;

namespace BeldeMex.Eam
{
    /// <summary>
    /// Holds the per-request EAM authorization state that is handed from
    /// <see cref="EamAuthorize"/> into the login flow. It is stored in the Session.
    /// </summary>
    internal sealed class EamAuthContext
    {
        /// <summary>
        /// Session key under which the authorize page stores this context for the login flow to
        /// read back.
        /// </summary>
        internal const string SessionKey = "EamAuthContext";

        /// <summary>
        /// The tenant identifier (realm domain) resolved from the EAM endpoint.
        /// Used to select the per-domain configuration.
        /// </summary>
        internal string Domain { get; set; }

        /// <summary>
        /// The resolved partner (tenant) identifier for this request.
        /// </summary>
        internal int PartnerId { get; set; }

        /// <summary>
        /// The SSO issuer for this request, built from the site root URL and the domain.
        /// </summary>
        internal string Issuer { get; set; }

        /// <summary>
        /// The validated Entra ID EAM round-trip request.
        /// </summary>
        internal EamRequestObject Request { get; set; }
    }
}
