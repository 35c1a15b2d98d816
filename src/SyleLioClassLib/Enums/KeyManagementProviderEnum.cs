namespace SyleLioClassLib.Enums
{
    /// <summary>How a tenant's secrets are stored ([PartnerSettings].[EncyptionType]).</summary>
    public enum KeyManagementProviderEnum : short
    {
        NONE_BASE64 = 0,
        LOCAL = 1,
        REMOTE = 2,
        // the SSO site's names: secrets as typed, and the server's local key
        NONE = NONE_BASE64,
        LocalKms = LOCAL,
        // the remote providers a tenant may name (all reached through EncyptionEndPoint)
        FileEnc = LOCAL,
        WcfEnc = NONE_BASE64,
        AwsKms = 3,
        Pkcs11 = 4,
        AzrKms = 5,
        Gcp = 6,
        HashVault = 7,
        AzrKeyVault = 8,
        AwsKmsWrap = 9,
        // the names the portal's user pages switch on (each switch names distinct values)
        None = NONE_BASE64,
        Local = LOCAL,
        Server = LOCAL,
        RemoteApi = REMOTE,
        AwsKeyManagementService = AwsKms,
        AwsKeyManagement = AwsKms,
        AwsCloudHsm = Pkcs11,
        AzureManagedHsm = AzrKms,
        AzureKeyManagement = AzrKms,
        GoogleCloudKeyManagement = Gcp,
        AwsKeyVault = HashVault,
        AzureKeyVault = AzrKeyVault,
        AwsPublicPrivateKeyManagement = AwsKmsWrap,
        FortanixDsm = 10,
        BlackBerryDsm = 11,
        SafeNetDsm = 12,
        GoogleCloudSecretManager = 13,
        // the names the portal's tenant pages use (the e-mail page's switch names distinct values)
        AesGcm256 = LOCAL,
        LocalSecrets = LOCAL,
        KmsAesGcm256 = REMOTE,
        AmazonKms = AwsKms,
        AmazonSecretsManager = AwsKms,
        ThalesLunaKsm = Pkcs11,
        AzureAppConfig = AzrKms,
        GoogleCloudKms = Gcp,
        HashicorpKeyVault = HashVault,
        AmazonAppConfig = AwsKmsWrap,
        GoogleSecretsManager = GoogleCloudSecretManager
    }
}
