namespace SyleLioClassLib.Sps
{
    /// <summary>
    /// Where the portal login checks a tenant admin's password ([PartnerSettings].[Directory Auth
    /// Type]): 0 the tenant's own store, 1 an LDAP directory (the settings' endpoint), 2 a Windows
    /// domain (DOMAIN\user or the endpoint's domain), 3 the Windows identity of the browser.
    /// </summary>
    public enum LoginTypeEnum
    {
        USE_INTERNAL_AUTHENTICATION = 0,
        USE_LDAP_AUTHENTICATION = 1,
        TARGET_DOMAIN_AUTHENTICATION = 2,
        WIDOWS = 3
    }
}
