// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
namespace ComponentSpace.SAML2.Assertions
{
    /// <summary>saml:Audience: one relying party's URI.</summary>
    public class Audience
    {
        public string Uri { get; set; }

        public Audience(string uri)
        {
            Uri = uri;
        }
    }
}
