// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using ComponentSpace.SAML2.Protocols;

namespace ComponentSpace.SAML2.Assertions
{
    /// <summary>Signs an assertion: the same enveloped signature as a protocol message's.</summary>
    public static class SAMLAssertionSignature
    {
        public static void Generate(XmlElement assertionElement, AsymmetricAlgorithm signingKey, X509Certificate2 certificate)
        {
            SAMLMessageSignature.Generate(assertionElement, signingKey, certificate);
        }
    }
}
