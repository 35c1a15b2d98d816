// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
using System.Xml;

namespace ComponentSpace.SAML2.Assertions
{
    /// <summary>saml:Issuer: the entity ID of the party that sends a message or assertion.</summary>
    public class Issuer
    {
        public string NameIdentifier { get; set; }

        public Issuer(string nameIdentifier)
        {
            NameIdentifier = nameIdentifier;
        }

        /// <summary>Reads the saml:Issuer child of a message, or null when it has none.</summary>
        internal static Issuer Read(XmlElement message)
        {
            XmlElement element = SAMLXml.FindChild(message, SAMLXml.AssertionNamespace, "Issuer");
            if (element == null)
            {
                return null;
            }
            return new Issuer(element.InnerText.Trim());
        }

        internal XmlElement ToXml(XmlDocument document)
        {
            XmlElement element = SAMLXml.CreateAssertionElement(document, "Issuer");
            element.InnerText = NameIdentifier ?? string.Empty;
            return element;
        }
    }
}
