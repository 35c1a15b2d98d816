namespace ElsaRix.DirectoryServices.EntraId
{
    /// <summary>
    /// How the application authenticates against Entra ID (see EntraIdClientCredential).
    /// </summary>
    public enum EntraIdClientCredentialType
    {
        None,
        ClientSecret,
        Certificate,
        ManagedIdentity
    }
}
