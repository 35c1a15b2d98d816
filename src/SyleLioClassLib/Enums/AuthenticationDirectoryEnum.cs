namespace SyleLioClassLib.Enums
{
    /// <summary>Where a user's password is checked.</summary>
    public enum AuthenticationDirectoryEnum
    {
        Unspecified = 0,
        Local = 1,
        Remote = 2,
        ReadOnly = 3,
        // the SSO site's name of the tenant's own (local) password store
        SP_LDAP = Local,
        // the user import's directory source (an LDAP search of Active Directory)
        Azure = 4
    }
}
