// Stand-in for ComponentSpace.SAML2 (see SAMLXml.cs).
using System;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml;

namespace ComponentSpace.SAML2.Profiles
{
    /// <summary>
    /// The SAML 2.0 HTTP bindings: HTTP-POST (base64 form field, sent as a self-submitting HTML form) and
    /// HTTP-Redirect (raw DEFLATE, base64, URL-encoded query parameter, optionally signed in the query).
    /// </summary>
    internal static class HTTPBindings
    {
        /// <summary>Reads the base64 form field of an HTTP-POST message.</summary>
        public static XmlElement ReadPostMessage(string base64Message)
        {
            if (string.IsNullOrEmpty(base64Message))
            {
                throw new ArgumentException("The HTTP-POST request carries no SAML message.");
            }
            return SAMLXml.Load(Encoding.UTF8.GetString(Convert.FromBase64String(base64Message)));
        }

        /// <summary>Reads the deflated, base64 query parameter of an HTTP-Redirect message.</summary>
        public static XmlElement ReadRedirectMessage(string base64Message)
        {
            if (string.IsNullOrEmpty(base64Message))
            {
                throw new ArgumentException("The HTTP-Redirect request carries no SAML message.");
            }

            // Inflate the raw DEFLATE data ('+' that a query decoding turned into ' ' is read back as '+')
            byte[] deflated = Convert.FromBase64String(base64Message.Replace(' ', '+'));
            using (DeflateStream inflater = new DeflateStream(new MemoryStream(deflated), CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(inflater, Encoding.UTF8))
            {
                return SAMLXml.Load(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// Checks the query-string signature of an HTTP-Redirect message (over the raw
        /// "SAMLRequest=..&amp;RelayState=..&amp;SigAlg=.." as sent) with the given key.
        /// </summary>
        public static bool VerifyRedirectSignature(string rawQuery, string messageName, AsymmetricAlgorithm key)
        {
            // The raw (still URL-encoded) values, as the signer signed them
            NameValueCollection raw = new NameValueCollection();
            foreach (string pair in rawQuery.TrimStart('?').Split('&'))
            {
                int equals = pair.IndexOf('=');
                if (equals > 0)
                {
                    raw[pair.Substring(0, equals)] = pair.Substring(equals + 1);
                }
            }
            if (raw["Signature"] == null || raw["SigAlg"] == null)
            {
                return false;
            }
            string signedText = messageName + "=" + raw[messageName];
            if (raw["RelayState"] != null)
            {
                signedText += "&RelayState=" + raw["RelayState"];
            }
            signedText += "&SigAlg=" + raw["SigAlg"];

            // RSA with the hash SigAlg names
            string algorithm = HttpUtility.UrlDecode(raw["SigAlg"]);
            string hashName = algorithm.EndsWith("rsa-sha1", StringComparison.Ordinal) ? "SHA1" : "SHA256";
            RSA rsa = (RSA)key;
            byte[] signature = Convert.FromBase64String(HttpUtility.UrlDecode(raw["Signature"]));
            return rsa.VerifyData(Encoding.UTF8.GetBytes(signedText), signature, new HashAlgorithmName(hashName), RSASignaturePadding.Pkcs1);
        }

        /// <summary>An HTML page whose form POSTs the message (and relay state) to the URL as soon as it loads.</summary>
        public static string PostForm(string url, string messageName, XmlElement message, string relayState)
        {
            StringBuilder html = new StringBuilder();
            html.Append("<html><body onload=\"document.forms[0].submit()\">");
            html.Append("<form method=\"post\" action=\"").Append(HttpUtility.HtmlAttributeEncode(url)).Append("\">");
            html.Append("<input type=\"hidden\" name=\"").Append(messageName).Append("\" value=\"")
                .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(message.OuterXml))).Append("\"/>");
            if (!string.IsNullOrEmpty(relayState))
            {
                html.Append("<input type=\"hidden\" name=\"RelayState\" value=\"").Append(HttpUtility.HtmlAttributeEncode(relayState)).Append("\"/>");
            }
            html.Append("<noscript><input type=\"submit\" value=\"Continue\"/></noscript></form></body></html>");
            return html.ToString();
        }
    }
}
