// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
namespace ComponentSpace.SAML2.Assertions
{
    /// <summary>saml:AttributeValue: one value of an attribute, as text.</summary>
    public class AttributeValue
    {
        public string Data { get; set; }

        public AttributeValue(string data)
        {
            Data = data;
        }
    }
}
