// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace ComponentSpace.SAML2.Protocols
{
    /// <summary>
    /// Enveloped XML signatures of SAML messages and assertions: RSA-SHA256, SHA-256 digest, exclusive c14n,
    /// a reference to the element's ID and the signer's certificate in KeyInfo, placed right after the Issuer.
    /// </summary>
    public static class SAMLMessageSignature
    {
        public static void Generate(XmlElement element, AsymmetricAlgorithm signingKey, X509Certificate2 certificate)
        {
            // Sign the element by its ID
            SignedXml signedXml = new SignedXml(element);
            signedXml.SigningKey = signingKey;
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            Reference reference = new Reference("#" + element.GetAttribute("ID"));
            reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(reference);

            // The certificate goes with the signature
            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.KeyInfo = keyInfo;
            signedXml.ComputeSignature();

            // Place the signature after the Issuer (first child when there is none)
            XmlElement signature = (XmlElement)element.OwnerDocument.ImportNode(signedXml.GetXml(), true);
            XmlElement issuer = SAMLXml.FindChild(element, SAMLXml.AssertionNamespace, "Issuer");
            if (issuer != null)
            {
                element.InsertAfter(signature, issuer);
            }
            else
            {
                element.PrependChild(signature);
            }
        }

        /// <summary>True when the element carries its own ds:Signature.</summary>
        public static bool IsSigned(XmlElement element)
        {
            return SAMLXml.FindChild(element, SAMLXml.SignatureNamespace, "Signature") != null;
        }

        /// <summary>
        /// Checks the element's signature with the certificate of its KeyInfo. True when valid; an ArgumentException
        /// when it is missing, does not cover this element or does not verify.
        /// </summary>
        public static bool Verify(XmlElement element)
        {
            // A nested element (an assertion inside a response) is checked as a document of its own,
            // since Mono's enveloped-signature transform mistakes it inside its parent
            if (element != element.OwnerDocument.DocumentElement)
            {
                element = SAMLXml.Load(element.OuterXml);
            }
            XmlElement signature = SAMLXml.FindChild(element, SAMLXml.SignatureNamespace, "Signature");
            if (signature == null)
            {
                throw new ArgumentException("The XML is not signed.");
            }
            SignedXml signedXml = new SignedXml(element);
            signedXml.LoadXml(signature);

            // The one reference must name this element, so a signature of another element can't be moved here
            if (signedXml.SignedInfo.References.Count != 1
                || ((Reference)signedXml.SignedInfo.References[0]).Uri != "#" + element.GetAttribute("ID"))
            {
                throw new ArgumentException("The XML signature does not reference the signed element.");
            }

            // The certificate carried in KeyInfo
            X509Certificate2 certificate = null;
            foreach (KeyInfoClause clause in signedXml.KeyInfo)
            {
                if (clause is KeyInfoX509Data data && data.Certificates != null && data.Certificates.Count > 0)
                {
                    certificate = new X509Certificate2((X509Certificate)data.Certificates[0]);
                }
            }
            if (certificate == null)
            {
                throw new ArgumentException("The XML signature has no X.509 certificate.");
            }
            if (!signedXml.CheckSignature(certificate, true))
            {
                throw new ArgumentException("The XML signature failed to verify.");
            }
            return true;
        }
    }
}
