namespace SyleLioClassLib.Enums
{
    /// <summary>How a tenant's secrets are stored ([PartnerSettings].[EncyptionType]).</summary>
    public enum KeyManagementProviderEnum : short
    {
        NONE_BASE64 = 0,
        LOCAL = 1,
        REMOTE = 2,
        // the remote providers a tenant may name (all reached through EncyptionEndPoint)
        FileEnc = LOCAL,
        WcfEnc = NONE_BASE64,
        AwsKms = 3,
        Pkcs11 = 4,
        AzrKms = 5,
        Gcp = 6,
        HashVault = 7,
        AzrKeyVault = 8,
        AwsKmsWrap = 9
    }
}
