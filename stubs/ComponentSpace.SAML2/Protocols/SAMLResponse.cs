// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
using System;
using System.Collections.Generic;
using System.Xml;
using ComponentSpace.SAML2.Assertions;

namespace ComponentSpace.SAML2.Protocols
{
    /// <summary>samlp:Response: the IdP's answer carrying (signed) assertions.</summary>
    public class SAMLResponse
    {
        public string ID { get; set; } = SAMLXml.NewId();
        public DateTime IssueInstant { get; set; } = DateTime.UtcNow;
        public string Destination { get; set; }
        public string InResponseTo { get; set; }
        public Issuer Issuer { get; set; }
        public Status Status { get; set; }

        /// <summary>Assertion elements, each copied into the response as it is (so its signature stays valid).</summary>
        public List<XmlElement> Assertions { get; set; } = new List<XmlElement>();

        /// <summary>The response as the root element of a new document.</summary>
        public XmlElement ToXml()
        {
            XmlDocument document = SAMLXml.NewDocument();
            XmlElement element = SAMLXml.CreateProtocolElement(document, "Response");
            element.SetAttribute("ID", ID);
            element.SetAttribute("Version", "2.0");
            element.SetAttribute("IssueInstant", SAMLXml.FormatTime(IssueInstant));
            SAMLXml.SetOptionalAttribute(element, "Destination", Destination);
            SAMLXml.SetOptionalAttribute(element, "InResponseTo", InResponseTo);
            document.AppendChild(element);

            // Issuer, Status, then the assertions, as the schema orders them
            if (Issuer != null)
            {
                element.AppendChild(Issuer.ToXml(document));
            }
            if (Status != null)
            {
                element.AppendChild(Status.ToXml(document));
            }
            foreach (XmlElement assertion in Assertions)
            {
                element.AppendChild(document.ImportNode(assertion, true));
            }
            return element;
        }

        public override string ToString()
        {
            return ToXml().OuterXml;
        }
    }
}
