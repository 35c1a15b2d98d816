using System;
using System.IO;
using System.Xml;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Database;

namespace SyleLioClassLib.Saml2Util
{
    /// <summary>
    /// The IdP addresses of a tenant on the SSO site (009) and the reading of a service
    /// provider's SAML2 metadata. The SSO site's root is the appSetting Saml2.IdpServerURL; a
    /// tenant's metadata is served at meta/DOMAIN, its sign-in portal at a/DOMAIN, and the
    /// metadata address is the IdP's issuer (entity id) for the tenant's apps.
    /// </summary>
    public static class Helper
    {
        private const string MetadataNamespace = "urn:oasis:names:tc:SAML:2.0:metadata";

        /// <summary>The tenant's domain name, read with a connection of its own.</summary>
        public static string GetDomainName(int partnerId)
        {
            Connection conn = new Connection();
            try
            {
                // no connection, no domain
                if (!conn.Connect(false))
                {
                    return string.Empty;
                }
                conn.OpenConnection();
                return GetDomainName(conn, partnerId);
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }
        }

        /// <summary>The address of the tenant's IdP metadata.</summary>
        public static string GetIdpMetaDataUrl(int partnerId)
        {
            return IdpServerUrl() + "meta/" + GetDomainName(partnerId);
        }

        /// <summary>The address of the tenant's IdP metadata, on the caller's connection.</summary>
        public static string GetIdpMetaDataUrl(Connection conn, int partnerId)
        {
            return IdpServerUrl() + "meta/" + GetDomainName(conn, partnerId);
        }

        /// <summary>The address where the tenant's users start (the SSO portal of the tenant).</summary>
        public static string GetIdpStartUpUrl(int partnerId)
        {
            return IdpServerUrl() + "a/" + GetDomainName(partnerId);
        }

        /// <summary>The tenant's start address, on the caller's connection.</summary>
        public static string GetIdpStartUpUrl(Connection conn, int partnerId)
        {
            return IdpServerUrl() + "a/" + GetDomainName(conn, partnerId);
        }

        /// <summary>The IdP issuer (entity id) the tenant's apps are given: its metadata address.</summary>
        public static string GetIdpIssuerName(int partnerId)
        {
            return GetIdpMetaDataUrl(partnerId);
        }

        /// <summary>The IdP issuer of a tenant known by its domain name.</summary>
        public static string GetIdpIssuerNameOfDomain(string domainName)
        {
            return IdpServerUrl() + "meta/" + domainName;
        }

        /// <summary>
        /// The tenant's IdP metadata (an EntityDescriptor): entity id siteRoot/meta/DOMAIN, the signing
        /// certificate (base64 DER), single sign-on at siteRoot/login/DOMAIN and single logout at
        /// siteRoot/SAML/SLOService.aspx (HTTP-Redirect and HTTP-POST), the NameID formats the IdP sends and
        /// the support contact. Requests need not be signed.
        /// </summary>
        public static string ExportIdentityProviderMetadata(string siteRoot, string domainName, string base64Certificate, string supportEmail)
        {
            const string signatureNamespace = "http://www.w3.org/2000/09/xmldsig#";
            string[] bindings = { "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST" };
            string[] nameIdFormats =
            {
                "urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress",
                "urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified",
                "urn:oasis:names:tc:SAML:2.0:nameid-format:persistent",
                "urn:oasis:names:tc:SAML:2.0:nameid-format:transient"
            };
            XmlDocument document = new XmlDocument();

            // the entity and its IdP role
            XmlElement entity = document.CreateElement("md", "EntityDescriptor", MetadataNamespace);
            entity.SetAttribute("entityID", siteRoot + "/meta/" + domainName);
            document.AppendChild(entity);
            XmlElement identityProvider = document.CreateElement("md", "IDPSSODescriptor", MetadataNamespace);
            identityProvider.SetAttribute("WantAuthnRequestsSigned", "false");
            identityProvider.SetAttribute("protocolSupportEnumeration", "urn:oasis:names:tc:SAML:2.0:protocol");
            entity.AppendChild(identityProvider);

            // the signing certificate
            XmlElement keyDescriptor = document.CreateElement("md", "KeyDescriptor", MetadataNamespace);
            keyDescriptor.SetAttribute("use", "signing");
            XmlElement keyInfo = document.CreateElement("ds", "KeyInfo", signatureNamespace);
            XmlElement x509Data = document.CreateElement("ds", "X509Data", signatureNamespace);
            XmlElement x509Certificate = document.CreateElement("ds", "X509Certificate", signatureNamespace);
            x509Certificate.InnerText = base64Certificate;
            x509Data.AppendChild(x509Certificate);
            keyInfo.AppendChild(x509Data);
            keyDescriptor.AppendChild(keyInfo);
            identityProvider.AppendChild(keyDescriptor);

            // single logout, the NameID formats, then single sign-on, in the schema's order
            foreach (string binding in bindings)
            {
                XmlElement logoutService = document.CreateElement("md", "SingleLogoutService", MetadataNamespace);
                logoutService.SetAttribute("Binding", binding);
                logoutService.SetAttribute("Location", siteRoot + "/SAML/SLOService.aspx");
                identityProvider.AppendChild(logoutService);
            }
            foreach (string format in nameIdFormats)
            {
                XmlElement nameIdFormat = document.CreateElement("md", "NameIDFormat", MetadataNamespace);
                nameIdFormat.InnerText = format;
                identityProvider.AppendChild(nameIdFormat);
            }
            foreach (string binding in bindings)
            {
                XmlElement signOnService = document.CreateElement("md", "SingleSignOnService", MetadataNamespace);
                signOnService.SetAttribute("Binding", binding);
                signOnService.SetAttribute("Location", siteRoot + "/login/" + domainName);
                identityProvider.AppendChild(signOnService);
            }

            // the support contact
            XmlElement contact = document.CreateElement("md", "ContactPerson", MetadataNamespace);
            contact.SetAttribute("contactType", "support");
            XmlElement email = document.CreateElement("md", "EmailAddress", MetadataNamespace);
            email.InnerText = supportEmail;
            contact.AppendChild(email);
            entity.AppendChild(contact);
            return document.OuterXml;
        }

        /// <summary>
        /// Reads a service provider's metadata (an EntityDescriptor, or the first one with an
        /// SPSSODescriptor inside an EntitiesDescriptor). Throws when the text is no such metadata.
        /// </summary>
        public static Saml2SPMetaData GetStructuredServiceProviderMetadata(string metadataXml)
        {
            // parse without DTDs or outside entities
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            using (XmlReader reader = XmlReader.Create(new StringReader(metadataXml ?? string.Empty), settings))
            {
                document.Load(reader);
            }

            // the entity that describes a service provider
            XmlNamespaceManager names = new XmlNamespaceManager(document.NameTable);
            names.AddNamespace("md", MetadataNamespace);
            XmlElement serviceProvider = (XmlElement)document.SelectSingleNode("//md:EntityDescriptor/md:SPSSODescriptor", names);
            if (serviceProvider == null)
            {
                throw new InvalidOperationException("The metadata holds no SAML2 service provider (md:EntityDescriptor/md:SPSSODescriptor).");
            }
            XmlElement entity = (XmlElement)serviceProvider.ParentNode;

            // the entity id is the issuer of the SP's requests and the audience of its assertions
            Saml2SPMetaData metaData = new Saml2SPMetaData();
            metaData.EntityID = entity.GetAttribute("entityID");
            metaData.Audience = metaData.EntityID;
            metaData.AuthnRequestsSigned = string.Equals(serviceProvider.GetAttribute("AuthnRequestsSigned"), "true", StringComparison.OrdinalIgnoreCase);

            // the default assertion consumer service, else the one of the lowest index, else the first
            XmlElement consumerService = null;
            int lowestIndex = int.MaxValue;
            foreach (XmlElement candidate in serviceProvider.SelectNodes("md:AssertionConsumerService", names))
            {
                if (string.Equals(candidate.GetAttribute("isDefault"), "true", StringComparison.OrdinalIgnoreCase))
                {
                    consumerService = candidate;
                    break;
                }
                int index;
                if (!int.TryParse(candidate.GetAttribute("index"), out index))
                {
                    index = int.MaxValue - 1;
                }
                if (consumerService == null || index < lowestIndex)
                {
                    consumerService = candidate;
                    lowestIndex = index;
                }
            }
            if (consumerService != null)
            {
                metaData.AssertionConsumingService = consumerService.GetAttribute("Location");
            }

            // the first single logout service
            XmlElement logoutService = (XmlElement)serviceProvider.SelectSingleNode("md:SingleLogoutService", names);
            if (logoutService != null)
            {
                metaData.SingleLogoutServiceURL = logoutService.GetAttribute("Location");
                metaData.SingleLogoutServiceBinding = logoutService.GetAttribute("Binding");
            }

            // the service name and the attributes the SP asks for
            XmlNode serviceName = serviceProvider.SelectSingleNode("md:AttributeConsumingService/md:ServiceName", names);
            if (serviceName != null)
            {
                metaData.ServiceName = serviceName.InnerText.Trim();
            }
            foreach (XmlElement requested in serviceProvider.SelectNodes("md:AttributeConsumingService/md:RequestedAttribute", names))
            {
                Saml2SPMetaDataAttribute attribute = new Saml2SPMetaDataAttribute();
                attribute.Name = requested.GetAttribute("Name");
                attribute.FriendlyName = requested.GetAttribute("FriendlyName");
                metaData.Attributes.Add(attribute);
            }
            return metaData;
        }

        /// <summary>The tenant's domain name on the caller's connection ("" for an unknown tenant).</summary>
        private static string GetDomainName(Connection conn, int partnerId)
        {
            TablePartner partner = new InterfacePartner().GetPartner(conn, partnerId);
            if (partner == null)
            {
                return string.Empty;
            }
            return partner.DomainName;
        }

        /// <summary>The SSO site's root address, ending in "/".</summary>
        private static string IdpServerUrl()
        {
            string url = SyleLioConfiguration.GetConfigParameter("Saml2.IdpServerURL", string.Empty);
            if (!url.EndsWith("/"))
            {
                url += "/";
            }
            return url;
        }
    }
}
