// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
using System.Xml;

namespace ComponentSpace.SAML2.Assertions
{
    /// <summary>saml:AuthnContext with its class reference.</summary>
    public class AuthnContext
    {
        public AuthnContextClassRef AuthnContextClassRef { get; set; }

        internal XmlElement ToXml(XmlDocument document)
        {
            XmlElement element = SAMLXml.CreateAssertionElement(document, "AuthnContext");
            if (AuthnContextClassRef != null)
            {
                XmlElement classRef = SAMLXml.CreateAssertionElement(document, "AuthnContextClassRef");
                classRef.InnerText = AuthnContextClassRef.URI ?? string.Empty;
                element.AppendChild(classRef);
            }
            return element;
        }
    }
}
