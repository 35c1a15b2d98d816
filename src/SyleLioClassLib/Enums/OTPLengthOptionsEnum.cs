namespace SyleLioClassLib.Enums
{
    /// <summary>Which code lengths an OTP-length drop-down offers (a number: only that length).</summary>
    public enum OTPLengthOptionsEnum
    {
        All = 0,
        Fido = 1,
        Yubikey = 2,
        OTP_LENGTH_OPTIONS_6 = 6,
        Item8 = 8
    }
}
