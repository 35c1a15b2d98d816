namespace SyleLioClassLib.Enums
{
    /// <summary>Which value DeleteSecurityKey matches a U2F key by.</summary>
    public enum DeleteSecurityKeyIndicatorEnum
    {
        KeyHandle = 0,
        PublicKey = 1,
        All = 2
    }
}
