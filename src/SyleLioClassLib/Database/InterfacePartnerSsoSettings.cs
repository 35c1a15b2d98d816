using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace SyleLioClassLib.Database
{
    public partial class InterfacePartnerSsoSettings : InterfaceBase
    {
        /// <summary>How long a new SAML2 signing certificate is valid.</summary>
        private const int CertificateYears = 5;

        public TablePartnerSSOSettings GetPartnerSsoSettingsByPartnerId(Connection conn, int partnerId)
        {
            return Try(() => RowMapper.First<TablePartnerSSOSettings>(conn.Select("SELECT * FROM [PartnerSSOSettings] WHERE [Partner Id]=@p0", partnerId)));
        }

        /// <summary>The settings row of this id.</summary>
        public TablePartnerSSOSettings GetPartnerSsoSettings(Connection conn, int id)
        {
            return Try(() =>
            {
                return RowMapper.First<TablePartnerSSOSettings>(conn.Select("SELECT * FROM [PartnerSSOSettings] WHERE [Id]=@p0", id));
            });
        }

        /// <summary>Writes the settings back to their row.</summary>
        public bool UpdatePartnerSsoSettings(Connection conn, TablePartnerSSOSettings settings)
        {
            return Try(() =>
            {
                settings.Update(conn);
                return true;
            });
        }

        /// <summary>
        /// New settings for a tenant: SSO off, single factor and password change off, no first-factor
        /// engine, and a new self-signed SAML2 signing certificate (RSA 2048, SHA-256, CN = the
        /// tenant's domain) whose PKCS#12 password is kept as the tenant's key provider stores
        /// secrets. Null (GetLastError tells why) when the key provider can't protect it.
        /// </summary>
        public TablePartnerSSOSettings GetDefaultSettings(KeyProviderInfo keyProvider, string domainName)
        {
            return Try(() =>
            {
                // a key pair made by the platform's RSA (far quicker than a managed prime search under Mono)
                SecureRandom random = new SecureRandom();
                AsymmetricCipherKeyPair keyPair;
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
                {
                    keyPair = DotNetUtilities.GetRsaKeyPair(rsa.ExportParameters(true));
                }

                // the self-signed certificate of the tenant's domain
                X509Name subject = new X509Name("CN=" + (string.IsNullOrEmpty(domainName) ? "SSO" : domainName));
                X509V3CertificateGenerator certificateGenerator = new X509V3CertificateGenerator();
                certificateGenerator.SetSerialNumber(BigIntegers.CreateRandomInRange(BigInteger.One, BigInteger.ValueOf(long.MaxValue), random));
                certificateGenerator.SetIssuerDN(subject);
                certificateGenerator.SetSubjectDN(subject);
                certificateGenerator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
                certificateGenerator.SetNotAfter(DateTime.UtcNow.AddYears(CertificateYears));
                certificateGenerator.SetPublicKey(keyPair.Public);
                X509Certificate certificate = certificateGenerator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private, random));

                // the certificate with its key in a PKCS#12 file under a random password
                byte[] passwordBytes = new byte[18];
                random.NextBytes(passwordBytes);
                string password = Convert.ToBase64String(passwordBytes);
                Pkcs12Store store = new Pkcs12StoreBuilder().Build();
                store.SetKeyEntry("saml2", new AsymmetricKeyEntry(keyPair.Private), new[] { new X509CertificateEntry(certificate) });
                byte[] pkcs12;
                using (MemoryStream stream = new MemoryStream())
                {
                    store.Save(stream, password.ToCharArray(), random);
                    pkcs12 = stream.ToArray();
                }

                // the defaults with the certificate fields
                TablePartnerSSOSettings settings = new TablePartnerSSOSettings();
                settings.AllowSSO = 0;
                settings.AllowSingleFactor = 0;
                settings.AllowChangePassword = 0;
                settings.C1FAuthEngine = 0;
                settings.SSOCert = Convert.ToBase64String(pkcs12);
                settings.SSOCertPublic = Convert.ToBase64String(certificate.GetEncoded());
                settings.SSOPassword = keyProvider.Protect(password);
                return settings;
            });
        }
    }
}
