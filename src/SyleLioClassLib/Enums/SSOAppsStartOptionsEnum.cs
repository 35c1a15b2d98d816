namespace SyleLioClassLib.Enums
{
    /// <summary>
    /// How a tenant's SAML2 app may be started ([SSO Allowable Initiation]; 009's launcher: 1 does
    /// nothing, 3 sends the user on to the app's login URL), and how a policy lets users in
    /// ([Partner User Identity Type]: through the tenant's SSO site).
    /// </summary>
    public enum SSOAppsStartOptionsEnum
    {
        LoginUsingPartnerSsoSite = 0,
        ProviderInitiated = 1,
        AllowIdPInitiation = 2,
        IdpOnly = 3
    }
}
