// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
using System.Xml;
using ComponentSpace.SAML2.Assertions;

namespace ComponentSpace.SAML2.Protocols
{
    /// <summary>samlp:AuthnRequest: a service provider's request to sign a user in, read from XML.</summary>
    public class AuthnRequest
    {
        public string ID { get; set; }
        public string Destination { get; set; }
        public Issuer Issuer { get; set; }
        public string ProviderName { get; set; }
        public bool ForceAuthn { get; set; }
        public NameIDPolicy NameIDPolicy { get; set; }
        public string AssertionConsumerServiceURL { get; set; }

        public AuthnRequest(XmlElement element)
        {
            // Attributes of the request
            ID = element.GetAttribute("ID");
            Destination = element.GetAttribute("Destination");
            ProviderName = element.GetAttribute("ProviderName");
            ForceAuthn = SAMLXml.ReadBoolean(element, "ForceAuthn");
            AssertionConsumerServiceURL = element.GetAttribute("AssertionConsumerServiceURL");

            // Child elements
            Issuer = Issuer.Read(element);
            XmlElement policy = SAMLXml.FindChild(element, SAMLXml.ProtocolNamespace, "NameIDPolicy");
            if (policy != null)
            {
                NameIDPolicy = new NameIDPolicy();
                NameIDPolicy.Format = policy.GetAttribute("Format");
                NameIDPolicy.AllowCreate = SAMLXml.ReadBoolean(policy, "AllowCreate");
            }
        }
    }
}
