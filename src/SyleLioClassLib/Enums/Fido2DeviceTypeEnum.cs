namespace SyleLioClassLib.Enums
{
    /// <summary>Kind of a FIDO2 token ([Device].[OTP Type] of a token of type Fido): a security key, or a passkey kept by the user's device.</summary>
    public enum Fido2DeviceTypeEnum : short
    {
        SecurityKey = 0,
        Passkey = 1
    }
}
