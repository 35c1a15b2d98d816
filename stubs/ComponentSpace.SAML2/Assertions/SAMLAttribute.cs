// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
using System.Collections.Generic;
using System.Xml;

namespace ComponentSpace.SAML2.Assertions
{
    /// <summary>saml:Attribute: a named attribute with its values.</summary>
    public class SAMLAttribute
    {
        public string Name { get; set; }
        public string NameFormat { get; set; }
        public string FriendlyName { get; set; }
        public List<AttributeValue> Values { get; set; } = new List<AttributeValue>();

        public SAMLAttribute(string name, string nameFormat, string friendlyName)
        {
            Name = name;
            NameFormat = nameFormat;
            FriendlyName = friendlyName;
        }

        /// <summary>An attribute with one value.</summary>
        public SAMLAttribute(string name, string nameFormat, string friendlyName, string value)
            : this(name, nameFormat, friendlyName)
        {
            Values.Add(new AttributeValue(value));
        }

        internal XmlElement ToXml(XmlDocument document)
        {
            XmlElement element = SAMLXml.CreateAssertionElement(document, "Attribute");
            element.SetAttribute("Name", Name ?? string.Empty);
            SAMLXml.SetOptionalAttribute(element, "NameFormat", NameFormat);
            SAMLXml.SetOptionalAttribute(element, "FriendlyName", FriendlyName);
            foreach (AttributeValue value in Values)
            {
                XmlElement valueElement = SAMLXml.CreateAssertionElement(document, "AttributeValue");
                valueElement.InnerText = value.Data ?? string.Empty;
                element.AppendChild(valueElement);
            }
            return element;
        }
    }
}
