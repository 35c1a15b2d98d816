namespace SyleLioClassLib.Enums
{
    /// <summary>The one-time code algorithm of a token ([Device].[OTP Type], the numbers of OTPType).</summary>
    public enum OtpAuthenticationOption
    {
        Hotp = OTPType.HOTP,
        Totp = OTPType.TOTP,
        Ocra = OTPType.OCRA
    }
}
