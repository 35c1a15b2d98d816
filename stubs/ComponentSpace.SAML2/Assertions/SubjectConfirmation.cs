// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
using System.Xml;

namespace ComponentSpace.SAML2.Assertions
{
    /// <summary>saml:SubjectConfirmation with its method (e.g. bearer).</summary>
    public class SubjectConfirmation
    {
        public string Method { get; set; }
        public SubjectConfirmationData SubjectConfirmationData { get; set; }

        public SubjectConfirmation(string method)
        {
            Method = method;
        }

        internal XmlElement ToXml(XmlDocument document)
        {
            XmlElement element = SAMLXml.CreateAssertionElement(document, "SubjectConfirmation");
            element.SetAttribute("Method", Method ?? string.Empty);
            if (SubjectConfirmationData != null)
            {
                element.AppendChild(SubjectConfirmationData.ToXml(document));
            }
            return element;
        }
    }
}
