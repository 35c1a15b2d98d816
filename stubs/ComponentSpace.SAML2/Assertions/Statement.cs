// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
using System.Xml;

namespace ComponentSpace.SAML2.Assertions
{
    /// <summary>A statement of an assertion (authentication or attributes).</summary>
    public abstract class Statement
    {
        internal abstract XmlElement ToXml(XmlDocument document);
    }
}
