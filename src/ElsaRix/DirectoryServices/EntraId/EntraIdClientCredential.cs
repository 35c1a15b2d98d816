using System;
using System.Security.Cryptography.X509Certificates;

namespace ElsaRix.DirectoryServices.EntraId
{
    /// <summary>
    /// Describes how the application authenticates against Entra ID: as a public
    /// client, with a client secret, with a certificate or with a managed identity.
    /// </summary>
    public class EntraIdClientCredential
    {
        /// <summary>
        /// Select the credential style explicitly when multiple options are populated.
        /// </summary>
        public EntraIdClientCredentialType CredentialType { get; set; }

        /// <summary>
        /// Confidential client secret value when CredentialType == ClientSecret.
        /// </summary>
        public string ClientSecret { get; set; }

        /// <summary>
        /// Certificate holding the private key when CredentialType == Certificate.
        /// </summary>
        public X509Certificate2 Certificate { get; set; }

        /// <summary>
        /// Optional user-assigned managed identity client id. Leave null for system-assigned.
        /// </summary>
        public string ManagedIdentityClientId { get; set; }

        /// <summary>
        /// Helper that marks the credential as a public client (no secret, no certificate).
        /// </summary>
        public static EntraIdClientCredential PublicClient()
        {
            // CredentialType None marks a public client, with no secret or certificate set.
            return new EntraIdClientCredential { CredentialType = EntraIdClientCredentialType.None };
        }

        public static EntraIdClientCredential FromSecret(string clientSecret)
        {
            // Blank or whitespace-only secrets are rejected up front. Each factory fills only the
            // field that matches its CredentialType.
            if (string.IsNullOrWhiteSpace(clientSecret))
            {
                throw new ArgumentException("Client secret must be provided.", nameof(clientSecret));
            }

            return new EntraIdClientCredential
            {
                CredentialType = EntraIdClientCredentialType.ClientSecret,
                ClientSecret = clientSecret
            };
        }

        /// <summary>
        /// Only null is rejected. Whether the certificate carries a private key is not checked
        /// here.
        /// </summary>
        public static EntraIdClientCredential FromCertificate(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException(nameof(certificate));
            }

            return new EntraIdClientCredential
            {
                CredentialType = EntraIdClientCredentialType.Certificate,
                Certificate = certificate
            };
        }

        /// <summary>
        /// Null is allowed and selects the system-assigned identity, so no argument check is made.
        /// </summary>
        public static EntraIdClientCredential FromManagedIdentity(string managedIdentityClientId = null)
        {
            return new EntraIdClientCredential
            {
                CredentialType = EntraIdClientCredentialType.ManagedIdentity,
                ManagedIdentityClientId = managedIdentityClientId
            };
        }
    }
}
