namespace SyleLioClassLib.Enums
{
    /// <summary>
    /// One-time code algorithms offered when tokens are made. The stored ones carry the number
    /// [Device].[OTP Type] holds (003's OtpType: 0 event, 1 time, 14/15 the SHA-256 forms);
    /// OATH_C and OATH_T are the drop-down's "event" and "time" entries, which become a stored
    /// type once the HMAC hash is chosen beside them.
    /// </summary>
    public enum OTPTypesEnum
    {
        None = -1,
        OATH_C_SHA1 = 0,
        OATH_T_SHA1 = 1,
        SHA1 = OATH_T_SHA1,
        // the OCRA challenge/response token (OTPType.OCRA)
        OCRA = 3,
        OATH_C_SHA256 = 14,
        OATH_T_SHA256 = 15,
        OATH_C = 100,
        OATH_T = 101
    }
}
