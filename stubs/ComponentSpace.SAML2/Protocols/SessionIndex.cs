// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
namespace ComponentSpace.SAML2.Protocols
{
    /// <summary>samlp:SessionIndex of a logout request: the IdP session to end.</summary>
    public class SessionIndex
    {
        public string Index { get; set; }

        public SessionIndex(string index)
        {
            Index = index;
        }
    }
}
