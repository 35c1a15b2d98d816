namespace ElsaRix.DirectoryServices.Oidc
{
    /// <summary>
    /// A relying party that took part in a user's OIDC sign-in session (sid): whom the session's logout
    /// would have to tell, by back channel or front channel.
    /// </summary>
    public class OidcSessionParticipant
    {
        public string SessionId { get; set; }
        public string Subject { get; set; }
        public string ClientId { get; set; }
        public int PartnerId { get; set; }
        public string Issuer { get; set; }
        public string BackchannelLogoutUri { get; set; }
        public string FrontchannelLogoutUri { get; set; }
    }
}
