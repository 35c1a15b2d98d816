namespace SyleLioClassLib.Enums
{
    /// <summary>
    /// What checks an SSO user's first factor ([PartnerSSOSettings].[C1F Auth Engine]): nothing
    /// else, a token endpoint, or a RADIUS server (OTP or native MFA, with or without Active Directory).
    /// </summary>
    public enum UserAuthOption
    {
        None = 0,
        VerisignTokenEndpoint = 1,
        Radius_Otp = 2,
        Radius_NativeMfa = 3,
        Radius_Otp_AD = 4,
        Radius_Native_AD = 5
    }
}
