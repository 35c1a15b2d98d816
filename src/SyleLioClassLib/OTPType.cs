namespace SyleLioClassLib
{
    /// <summary>One-time code algorithms ([Device].[OTP Type], an int; the same numbers as 003's OtpType).</summary>
    public static class OTPType
    {
        public const int HOTP = 0;
        public const int TOTP = 1;
        public const int TOTPPin = 2;
        public const int OCRA = 3;
        public const int OCRAPin = 4;
    }
}
