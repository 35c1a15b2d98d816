namespace SyleLioClassLib.Database
{
    // Data access only the SOAP doors of the 008 site call (PribeRio, DalriTra, EventLogSyncServiceLib).

    public partial class InterfacePartnerUserSsoActivation
    {
        /// <summary>As FindAccountByMobileSessionToken; the caller's address is not part of the match.</summary>
        public TablePartnerUserSSOActivation FindAccountByMobileSessionToken(Connection conn, string sessionToken, string mobileIp)
        {
            return FindAccountByMobileSessionToken(conn, sessionToken);
        }
    }
}
