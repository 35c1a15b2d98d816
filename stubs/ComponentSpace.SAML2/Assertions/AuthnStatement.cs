// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
using System;
using System.Xml;

namespace ComponentSpace.SAML2.Assertions
{
    /// <summary>saml:AuthnStatement: when and how the subject signed in, and the IdP session it belongs to.</summary>
    public class AuthnStatement : Statement
    {
        /// <summary>The moment of sign-in: when the statement is made.</summary>
        private readonly DateTime authnInstant = DateTime.UtcNow;

        public string SessionIndex { get; set; }
        public DateTime? SessionNotOnOrAfter { get; set; }
        public AuthnContext AuthnContext { get; set; }

        internal override XmlElement ToXml(XmlDocument document)
        {
            XmlElement element = SAMLXml.CreateAssertionElement(document, "AuthnStatement");
            element.SetAttribute("AuthnInstant", SAMLXml.FormatTime(authnInstant));
            SAMLXml.SetOptionalAttribute(element, "SessionIndex", SessionIndex);
            if (SessionNotOnOrAfter.HasValue)
            {
                element.SetAttribute("SessionNotOnOrAfter", SAMLXml.FormatTime(SessionNotOnOrAfter.Value));
            }
            if (AuthnContext != null)
            {
                element.AppendChild(AuthnContext.ToXml(document));
            }
            return element;
        }
    }
}
