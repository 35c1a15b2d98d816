// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
namespace ComponentSpace.SAML2.Protocols
{
    /// <summary>samlp:NameIDPolicy of an authentication request.</summary>
    public class NameIDPolicy
    {
        public string Format { get; set; }
        public bool AllowCreate { get; set; }
    }
}
