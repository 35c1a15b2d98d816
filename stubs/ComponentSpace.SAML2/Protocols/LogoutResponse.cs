// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
using System;
using System.Xml;
using ComponentSpace.SAML2.Assertions;

namespace ComponentSpace.SAML2.Protocols
{
    /// <summary>samlp:LogoutResponse: written by the IdP, or read from a service provider's answer.</summary>
    public class LogoutResponse
    {
        public string ID { get; set; } = SAMLXml.NewId();
        public DateTime IssueInstant { get; set; } = DateTime.UtcNow;
        public Issuer Issuer { get; set; }
        public Status Status { get; set; }

        public LogoutResponse()
        {
        }

        public LogoutResponse(XmlElement element)
        {
            ID = element.GetAttribute("ID");
            Issuer = Issuer.Read(element);
            Status = Status.Read(element);
        }

        /// <summary>The response as the root element of a new document.</summary>
        public XmlElement ToXml()
        {
            XmlDocument document = SAMLXml.NewDocument();
            XmlElement element = SAMLXml.CreateProtocolElement(document, "LogoutResponse");
            element.SetAttribute("ID", ID);
            element.SetAttribute("Version", "2.0");
            element.SetAttribute("IssueInstant", SAMLXml.FormatTime(IssueInstant));
            document.AppendChild(element);
            if (Issuer != null)
            {
                element.AppendChild(Issuer.ToXml(document));
            }
            if (Status != null)
            {
                element.AppendChild(Status.ToXml(document));
            }
            return element;
        }
    }
}
