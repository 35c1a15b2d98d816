// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
using System.Xml;

namespace ComponentSpace.SAML2.Assertions
{
    /// <summary>saml:NameID: the subject's identifier and its format.</summary>
    public class NameID
    {
        public string NameIdentifier { get; set; }
        public string NameQualifier { get; set; }
        public string SPNameQualifier { get; set; }
        public string Format { get; set; }
        public string SPProvidedID { get; set; }

        public NameID(string nameIdentifier, string nameQualifier, string spNameQualifier, string format, string spProvidedId)
        {
            NameIdentifier = nameIdentifier;
            NameQualifier = nameQualifier;
            SPNameQualifier = spNameQualifier;
            Format = format;
            SPProvidedID = spProvidedId;
        }

        internal XmlElement ToXml(XmlDocument document)
        {
            XmlElement element = SAMLXml.CreateAssertionElement(document, "NameID");
            SAMLXml.SetOptionalAttribute(element, "NameQualifier", NameQualifier);
            SAMLXml.SetOptionalAttribute(element, "SPNameQualifier", SPNameQualifier);
            SAMLXml.SetOptionalAttribute(element, "Format", Format);
            SAMLXml.SetOptionalAttribute(element, "SPProvidedID", SPProvidedID);
            element.InnerText = NameIdentifier ?? string.Empty;
            return element;
        }
    }
}
