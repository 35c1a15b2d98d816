using System;
using Azure.Core;
using Azure.Identity;

namespace ElsaRix.DirectoryServices.EntraId
{
    /// <summary>
    /// Turns an EntraIdClientCredential into the Azure.Identity credential that signs in with it.
    /// </summary>
    public static class EntraIdAuthenticator
    {
        /// <summary>
        /// clientCredential must not be null, because its CredentialType is read before any check.
        /// </summary>
        public static TokenCredential CreateTokenCredential(string tenantId, string clientId, EntraIdClientCredential clientCredential)
        {
            // Picks the Azure.Identity credential to build from the credential type, one
            // credential per case.
            switch (clientCredential.CredentialType)
            {
                case EntraIdClientCredentialType.None:
                    // None means no application credential, so a user signs in through a browser
                    // window.
                    return new InteractiveBrowserCredential(tenantId, clientId);
                case EntraIdClientCredentialType.ClientSecret:
                    return new ClientSecretCredential(tenantId, clientId, clientCredential.ClientSecret);
                case EntraIdClientCredentialType.Certificate:
                    return new ClientCertificateCredential(tenantId, clientId, clientCredential.Certificate);
                // A managed identity takes only its own client id; tenantId and clientId are not
                // passed on.
                case EntraIdClientCredentialType.ManagedIdentity:
                    return new ManagedIdentityCredential(clientCredential.ManagedIdentityClientId);
                default:
                    // Any value outside the four known types, such as an integer cast to the enum,
                    // throws here.
                    throw new ArgumentOutOfRangeException(nameof(clientCredential), clientCredential.CredentialType, null);
            }
        }
    }
}
