// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
using System.Collections.Generic;
using System.Xml;
using ComponentSpace.SAML2.Assertions;

namespace ComponentSpace.SAML2.Protocols
{
    /// <summary>samlp:LogoutRequest: a service provider's request to end a session, read from XML.</summary>
    public class LogoutRequest
    {
        public string ID { get; set; }
        public string Destination { get; set; }
        public Issuer Issuer { get; set; }
        public List<SessionIndex> SessionIndexes { get; set; } = new List<SessionIndex>();

        public LogoutRequest(XmlElement element)
        {
            ID = element.GetAttribute("ID");
            Destination = element.GetAttribute("Destination");
            Issuer = Issuer.Read(element);

            // Every samlp:SessionIndex child
            foreach (XmlNode node in element.ChildNodes)
            {
                if (node is XmlElement child && child.LocalName == "SessionIndex" && child.NamespaceURI == SAMLXml.ProtocolNamespace)
                {
                    SessionIndexes.Add(new SessionIndex(child.InnerText.Trim()));
                }
            }
        }
    }
}
