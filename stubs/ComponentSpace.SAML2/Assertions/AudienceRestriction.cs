// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
using System.Collections.Generic;
using System.Xml;

namespace ComponentSpace.SAML2.Assertions
{
    /// <summary>saml:AudienceRestriction: the relying parties the assertion is meant for.</summary>
    public class AudienceRestriction
    {
        public List<Audience> Audiences { get; set; } = new List<Audience>();

        internal XmlElement ToXml(XmlDocument document)
        {
            XmlElement element = SAMLXml.CreateAssertionElement(document, "AudienceRestriction");
            foreach (Audience audience in Audiences)
            {
                XmlElement audienceElement = SAMLXml.CreateAssertionElement(document, "Audience");
                audienceElement.InnerText = audience.Uri ?? string.Empty;
                element.AppendChild(audienceElement);
            }
            return element;
        }
    }
}
