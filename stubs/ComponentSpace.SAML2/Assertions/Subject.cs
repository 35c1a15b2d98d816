// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
using System.Collections.Generic;
using System.Xml;

namespace ComponentSpace.SAML2.Assertions
{
    /// <summary>saml:Subject: whom the assertion is about, and how the bearer confirms it.</summary>
    public class Subject
    {
        public NameID NameID { get; set; }
        public List<SubjectConfirmation> SubjectConfirmations { get; set; } = new List<SubjectConfirmation>();

        public Subject(NameID nameId)
        {
            NameID = nameId;
        }

        internal XmlElement ToXml(XmlDocument document)
        {
            XmlElement element = SAMLXml.CreateAssertionElement(document, "Subject");
            if (NameID != null)
            {
                element.AppendChild(NameID.ToXml(document));
            }
            foreach (SubjectConfirmation confirmation in SubjectConfirmations)
            {
                element.AppendChild(confirmation.ToXml(document));
            }
            return element;
        }
    }
}
