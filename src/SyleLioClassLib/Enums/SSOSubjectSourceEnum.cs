namespace SyleLioClassLib.Enums
{
    /// <summary>
    /// What a SAML app's NameID is made from ([PartnerSSOApps].[SSO Subject Source]); 0, the portal's default,
    /// and an unset value send the user's e-mail address.
    /// </summary>
    public enum SSOSubjectSourceEnum : short
    {
        Email = 0,
        UserName = 1,
        SsoName = 2,
        Persistent = 3,
        Transient = 4
    }
}
