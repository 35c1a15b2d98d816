// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
using System;
using System.Collections.Generic;
using System.Xml;

namespace ComponentSpace.SAML2.Assertions
{
    /// <summary>saml:Assertion: the IdP's statements about a subject, written as its own XML document so it can be signed.</summary>
    public class SAMLAssertion
    {
        public string ID { get; set; } = SAMLXml.NewId();
        public DateTime IssueInstant { get; set; } = DateTime.UtcNow;
        public Issuer Issuer { get; set; }
        public Subject Subject { get; set; }
        public Conditions Conditions { get; set; }
        public List<Statement> Statements { get; set; } = new List<Statement>();

        /// <summary>The assertion as the root element of a new document, children in the schema's order.</summary>
        public XmlElement ToXml()
        {
            XmlDocument document = SAMLXml.NewDocument();
            XmlElement element = SAMLXml.CreateAssertionElement(document, "Assertion");
            element.SetAttribute("ID", ID);
            element.SetAttribute("Version", "2.0");
            element.SetAttribute("IssueInstant", SAMLXml.FormatTime(IssueInstant));
            document.AppendChild(element);

            // Issuer first: a signature goes right after it
            if (Issuer != null)
            {
                element.AppendChild(Issuer.ToXml(document));
            }
            if (Subject != null)
            {
                element.AppendChild(Subject.ToXml(document));
            }
            if (Conditions != null)
            {
                element.AppendChild(Conditions.ToXml(document));
            }
            foreach (Statement statement in Statements)
            {
                element.AppendChild(statement.ToXml(document));
            }
            return element;
        }
    }
}
