using System;

namespace SyleLioClassLib.Saml2Util
{
    /// <summary>An attribute a service provider's metadata asks for (RequestedAttribute).</summary>
    [Serializable]
    public class Saml2SPMetaDataAttribute
    {
        public string Name { get; set; }
        public string FriendlyName { get; set; }
    }
}
