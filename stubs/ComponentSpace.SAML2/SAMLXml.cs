// Stand-in for ComponentSpace.SAML2 (the commercial SAML 2.0 library the SSO site 009 calls), which can't
// be had here. Written from 009's calls only: SAML 2.0 assertions and protocol messages written to and read
// from XML, the HTTP-POST and HTTP-Redirect (deflate) bindings, and enveloped XML signatures (RSA-SHA256,
// exclusive c14n) made and checked with System.Security.Cryptography.Xml's SignedXml.
using System;
using System.Globalization;
using System.Xml;

namespace ComponentSpace.SAML2
{
    /// <summary>The XML names, identifiers and time format every SAML message of the stand-in shares.</summary>
    internal static class SAMLXml
    {
        public const string AssertionNamespace = "urn:oasis:names:tc:SAML:2.0:assertion";
        public const string ProtocolNamespace = "urn:oasis:names:tc:SAML:2.0:protocol";
        public const string SignatureNamespace = "http://www.w3.org/2000/09/xmldsig#";

        /// <summary>An empty document that keeps white space, as signed XML needs.</summary>
        public static XmlDocument NewDocument()
        {
            XmlDocument document = new XmlDocument();
            document.PreserveWhitespace = true;
            document.XmlResolver = null;
            return document;
        }

        /// <summary>Parses a message; DTDs are refused.</summary>
        public static XmlElement Load(string xml)
        {
            XmlDocument document = NewDocument();
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            using (XmlReader reader = XmlReader.Create(new System.IO.StringReader(xml), settings))
            {
                document.Load(reader);
            }
            return document.DocumentElement;
        }

        /// <summary>An element of the assertion namespace (prefix saml).</summary>
        public static XmlElement CreateAssertionElement(XmlDocument document, string localName)
        {
            return document.CreateElement("saml", localName, AssertionNamespace);
        }

        /// <summary>An element of the protocol namespace (prefix samlp).</summary>
        public static XmlElement CreateProtocolElement(XmlDocument document, string localName)
        {
            return document.CreateElement("samlp", localName, ProtocolNamespace);
        }

        /// <summary>Sets an attribute only when it has a value.</summary>
        public static void SetOptionalAttribute(XmlElement element, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                element.SetAttribute(name, value);
            }
        }

        /// <summary>The first child element with the given namespace and local name, or null.</summary>
        public static XmlElement FindChild(XmlElement parent, string namespaceUri, string localName)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node is XmlElement child && child.LocalName == localName && child.NamespaceURI == namespaceUri)
                {
                    return child;
                }
            }
            return null;
        }

        /// <summary>A new message or assertion ID (an NCName, so it starts with a letter or underscore).</summary>
        public static string NewId()
        {
            return "_" + Guid.NewGuid().ToString("N");
        }

        /// <summary>xs:dateTime in UTC, as SAML requires.</summary>
        public static string FormatTime(DateTime time)
        {
            return time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        /// <summary>An xs:boolean attribute ("true" or "1"); false when absent.</summary>
        public static bool ReadBoolean(XmlElement element, string name)
        {
            string value = element.GetAttribute(name);
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
