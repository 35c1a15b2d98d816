// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
using System.Collections.Generic;
using System.Xml;

namespace ComponentSpace.SAML2.Assertions
{
    /// <summary>saml:AttributeStatement: the subject's attributes.</summary>
    public class AttributeStatement : Statement
    {
        public List<SAMLAttribute> Attributes { get; set; } = new List<SAMLAttribute>();

        internal override XmlElement ToXml(XmlDocument document)
        {
            XmlElement element = SAMLXml.CreateAssertionElement(document, "AttributeStatement");
            foreach (SAMLAttribute attribute in Attributes)
            {
                element.AppendChild(attribute.ToXml(document));
            }
            return element;
        }
    }
}
