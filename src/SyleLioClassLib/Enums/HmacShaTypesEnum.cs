namespace SyleLioClassLib.Enums
{
    /// <summary>The HMAC hash of an OATH token: SHA-1 or SHA-256.</summary>
    public enum HmacShaTypesEnum
    {
        Item1 = 1,
        Item256 = 256
    }
}
