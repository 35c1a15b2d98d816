// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
using System;
using System.Collections.Generic;
using System.Xml;

namespace ComponentSpace.SAML2.Assertions
{
    /// <summary>saml:Conditions: the validity period and the audience restrictions.</summary>
    public class Conditions
    {
        public DateTime NotBefore { get; set; }
        public DateTime NotOnOrAfter { get; set; }
        public List<AudienceRestriction> ConditionsList { get; set; } = new List<AudienceRestriction>();

        public Conditions(DateTime notBefore, DateTime notOnOrAfter)
        {
            NotBefore = notBefore;
            NotOnOrAfter = notOnOrAfter;
        }

        internal XmlElement ToXml(XmlDocument document)
        {
            XmlElement element = SAMLXml.CreateAssertionElement(document, "Conditions");
            element.SetAttribute("NotBefore", SAMLXml.FormatTime(NotBefore));
            element.SetAttribute("NotOnOrAfter", SAMLXml.FormatTime(NotOnOrAfter));
            foreach (AudienceRestriction restriction in ConditionsList)
            {
                element.AppendChild(restriction.ToXml(document));
            }
            return element;
        }
    }
}
