// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
using System;
using System.Xml;

namespace ComponentSpace.SAML2.Assertions
{
    /// <summary>saml:SubjectConfirmationData: the request answered, where the assertion may be delivered, and until when.</summary>
    public class SubjectConfirmationData
    {
        public string InResponseTo { get; set; }
        public string Recipient { get; set; }
        public DateTime? NotOnOrAfter { get; set; }

        internal XmlElement ToXml(XmlDocument document)
        {
            XmlElement element = SAMLXml.CreateAssertionElement(document, "SubjectConfirmationData");
            SAMLXml.SetOptionalAttribute(element, "InResponseTo", InResponseTo);
            SAMLXml.SetOptionalAttribute(element, "Recipient", Recipient);
            if (NotOnOrAfter.HasValue)
            {
                element.SetAttribute("NotOnOrAfter", SAMLXml.FormatTime(NotOnOrAfter.Value));
            }
            return element;
        }
    }
}
