// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
namespace ComponentSpace.SAML2.Assertions
{
    /// <summary>saml:AuthnContextClassRef: the URI of the authentication context class.</summary>
    public class AuthnContextClassRef
    {
        public string URI { get; set; }

        public AuthnContextClassRef(string uri)
        {
            URI = uri;
        }
    }
}
