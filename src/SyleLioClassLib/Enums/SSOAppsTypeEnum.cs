namespace SyleLioClassLib.Enums
{
    /// <summary>The kind of an SSO app ([SSO App Type]): 0 a SAML2 app; 1 and 2 web apps (their detail page is not part of the portal).</summary>
    public enum SSOAppsTypeEnum
    {
        Saml2 = 0,
        WebApp = 1,
        WebAppWithCredentials = 2
    }
}
