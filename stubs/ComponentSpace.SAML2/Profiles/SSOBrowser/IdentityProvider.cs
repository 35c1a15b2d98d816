// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
using System.Web;
using System.Xml;

namespace ComponentSpace.SAML2.Profiles.SSOBrowser
{
    /// <summary>The identity provider's side of Web Browser SSO: receive an AuthnRequest, send the Response.</summary>
    public static class IdentityProvider
    {
        /// <summary>An AuthnRequest POSTed in the form field SAMLRequest.</summary>
        public static void ReceiveAuthnRequestByHTTPPost(HttpRequestBase request, out XmlElement authnRequestXml, out string relayState)
        {
            authnRequestXml = HTTPBindings.ReadPostMessage(request.Form["SAMLRequest"]);
            relayState = request.Form["RelayState"];
        }

        /// <summary>An AuthnRequest deflated into the query parameter SAMLRequest; signed tells whether the query carries a signature.</summary>
        public static void ReceiveAuthnRequestByHTTPRedirect(HttpRequestBase request, out XmlElement authnRequestXml, out string relayState, out bool signed)
        {
            authnRequestXml = HTTPBindings.ReadRedirectMessage(request.QueryString["SAMLRequest"]);
            relayState = request.QueryString["RelayState"];
            signed = !string.IsNullOrEmpty(request.QueryString["Signature"]);
        }

        /// <summary>Writes the self-submitting form that POSTs the Response to the service provider's ACS URL.</summary>
        public static void SendSAMLResponseByHTTPPost(HttpResponseBase response, string assertionConsumerServiceUrl, XmlElement samlResponseXml, string relayState)
        {
            response.ContentType = "text/html";
            response.Write(HTTPBindings.PostForm(assertionConsumerServiceUrl, "SAMLResponse", samlResponseXml, relayState));
        }
    }
}
