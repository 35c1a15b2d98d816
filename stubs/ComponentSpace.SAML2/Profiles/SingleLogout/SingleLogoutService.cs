// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
using System;
using System.Security.Cryptography;
using System.Web;
using System.Xml;

namespace ComponentSpace.SAML2.Profiles.SingleLogout
{
    /// <summary>Single Logout: receive a LogoutRequest or LogoutResponse, send a LogoutResponse.</summary>
    public static class SingleLogoutService
    {
        /// <summary>A logout message POSTed as SAMLRequest (a request) or SAMLResponse (a response).</summary>
        public static void ReceiveLogoutMessageByHTTPPost(HttpRequest request, out XmlElement logoutMessage, out string relayState, out bool isRequest)
        {
            isRequest = request.Form["SAMLRequest"] != null;
            logoutMessage = HTTPBindings.ReadPostMessage(isRequest ? request.Form["SAMLRequest"] : request.Form["SAMLResponse"]);
            relayState = request.Form["RelayState"];
        }

        /// <summary>
        /// A logout message deflated into the query. isSigned tells whether the query carries a signature; when a
        /// key is given that signature is checked with it and a failure throws.
        /// </summary>
        public static void ReceiveLogoutMessageByHTTPRedirect(HttpRequest request, out XmlElement logoutMessage, out string relayState, out bool isRequest, out bool isSigned, AsymmetricAlgorithm key)
        {
            isRequest = request.QueryString["SAMLRequest"] != null;
            string messageName = isRequest ? "SAMLRequest" : "SAMLResponse";
            logoutMessage = HTTPBindings.ReadRedirectMessage(request.QueryString[messageName]);
            relayState = request.QueryString["RelayState"];
            isSigned = !string.IsNullOrEmpty(request.QueryString["Signature"]);

            // Check the query signature when the caller hands a key
            if (isSigned && key != null && !HTTPBindings.VerifyRedirectSignature(request.Url.Query, messageName, key))
            {
                throw new ArgumentException("The logout message signature failed to verify.");
            }
        }

        /// <summary>Writes the self-submitting form that POSTs the LogoutResponse to the service provider's logout URL.</summary>
        public static void SendLogoutResponseByHTTPPost(HttpResponse response, string logoutUrl, XmlElement logoutResponseXml, string relayState)
        {
            response.ContentType = "text/html";
            response.Write(HTTPBindings.PostForm(logoutUrl, "SAMLResponse", logoutResponseXml, relayState));
        }
    }
}
