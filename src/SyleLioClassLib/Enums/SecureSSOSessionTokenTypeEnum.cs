namespace SyleLioClassLib.Enums
{
    /// <summary>Kind of a session token ([PartnerUserSSOActivation].[Session Token Type]).</summary>
    public enum SecureSSOSessionTokenTypeEnum : short
    {
        SSO = 0,
        Mobile = 1,
        MobilePrivilege = 2,
        FidoServer = 3,
        OneTime = 4,
        ACTIVE_DIRECTORY = 5,
        // other names of the mobile session, which the mobile app signs in with
        Push = Mobile,
        MobileAppSession = Mobile,
        // the portal's names: the FIDO door's session, the activation page's enrolment session
        FIDO = FidoServer,
        ActivateMobileToken = Mobile
    }
}
