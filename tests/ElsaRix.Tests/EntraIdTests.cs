/*
 * Checks that each kind of Entra client credential is turned into the matching Azure.Identity
 * credential type, and that the Graph client rejects a null credential, an empty secret and a
 * blank user id.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Azure.Identity;
using ElsaRix.DirectoryServices.EntraId;
using Xunit;

namespace ElsaRix.Tests
{
    public class EntraIdTests
    {
        private const string Tenant = "11111111-1111-1111-1111-111111111111";
        private const string Client = "22222222-2222-2222-2222-222222222222";

        [Fact]
        public void EachCredentialTypeGetsItsAzureIdentityCredential()
        {
            using (RSA rsa = RSA.Create(2048))
            {
                X509Certificate2 certificate = new CertificateRequest("CN=graph", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

                // PublicClient maps to an interactive browser sign-in, a secret to
                // ClientSecretCredential, a certificate to ClientCertificateCredential, and a
                // managed identity name to ManagedIdentityCredential.
                Assert.IsType<InteractiveBrowserCredential>(EntraIdAuthenticator.CreateTokenCredential(Tenant, Client, EntraIdClientCredential.PublicClient()));
                Assert.IsType<ClientSecretCredential>(EntraIdAuthenticator.CreateTokenCredential(Tenant, Client, EntraIdClientCredential.FromSecret("s3cret")));
                Assert.IsType<ClientCertificateCredential>(EntraIdAuthenticator.CreateTokenCredential(Tenant, Client, EntraIdClientCredential.FromCertificate(certificate)));
                Assert.IsType<ManagedIdentityCredential>(EntraIdAuthenticator.CreateTokenCredential(Tenant, Client, EntraIdClientCredential.FromManagedIdentity("mi")));
            }
        }

        [Fact]
        public async Task GraphClientIsBuiltFromTheCredentialAndRefusesAnEmptyUser()
        {
            EntraIdGraphClient graph = new EntraIdGraphClient(Tenant, Client, EntraIdClientCredential.FromSecret("s3cret"));

            // A whitespace-only user id raises ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => graph.FindUserAsync(" "));
            Assert.Throws<ArgumentNullException>(() => new EntraIdGraphClient(Tenant, Client, null));
            Assert.Throws<ArgumentException>(() => EntraIdClientCredential.FromSecret(""));
        }
    }
}
