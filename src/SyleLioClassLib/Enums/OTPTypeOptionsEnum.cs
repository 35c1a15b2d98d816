namespace SyleLioClassLib.Enums
{
    /// <summary>Which one-time code algorithms an OTP-type drop-down offers.</summary>
    public enum OTPTypeOptionsEnum
    {
        All = 0,
        // a desktop TOTP token: time based only
        TOTP128Counter = 1,
        RestrictedForTotpHotp = 2,
        Fido = 3,
        Yubikey = 4
    }
}
