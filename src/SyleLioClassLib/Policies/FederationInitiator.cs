namespace SyleLioClassLib.Policies
{
    /// <summary>Who starts a single sign-on: the identity provider (the user's app portal) or the service provider.</summary>
    public enum FederationInitiator
    {
        IdentityProvider = 0,
        ServiceProvider = 1
    }
}
