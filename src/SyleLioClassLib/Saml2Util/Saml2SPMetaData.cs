/*
 * Carries what Helper.GetStructuredServiceProviderMetadata takes from a service provider's
 * metadata. Attributes starts as an empty list, so the reader adds requested attributes without
 * creating one.
 */
using System;
using System.Collections.Generic;

namespace SyleLioClassLib.Saml2Util
{
    /// <summary>What the portal takes from a SAML2 service provider's metadata.</summary>
    [Serializable]
    public class Saml2SPMetaData
    {
        public string EntityID { get; set; }
        /// <summary>
        /// The reader copies EntityID here.
        /// </summary>
        public string Audience { get; set; }
        public string AssertionConsumingService { get; set; }
        public string SingleLogoutServiceURL { get; set; }
        public string SingleLogoutServiceBinding { get; set; }
        public bool AuthnRequestsSigned { get; set; }
        public string ServiceName { get; set; }
        public IList<Saml2SPMetaDataAttribute> Attributes { get; set; } = new List<Saml2SPMetaDataAttribute>();
    }
}
