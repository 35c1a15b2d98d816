using System;

namespace BeldeMex
{
    /// <summary>
    /// Helper class for SAML binding type constants and parsing.
    /// </summary>
    public static class SamlLogoutBindings
    {
        /// <summary>SAML 2.0 HTTP-POST binding URI</summary>
        public const string HttpPost = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST";

        /// <summary>SAML 2.0 HTTP-Redirect binding URI</summary>
        public const string HttpRedirect = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect";

        /// <summary>Check if the binding is HTTP-POST</summary>
        public static bool IsHttpPost(string binding)
        {
            if (string.IsNullOrEmpty(binding))
            {
                // A missing binding is treated as POST, so IsHttpPost and IsHttpRedirect never
                // both return false for empty input.
                return true; // Default to POST
            }

            // Accepts the full SAML URI or the short forms "HTTP-POST" and "POST", in any case.
            return binding.Equals(HttpPost, StringComparison.OrdinalIgnoreCase) ||
                   binding.Equals("HTTP-POST", StringComparison.OrdinalIgnoreCase) ||
                   binding.Equals("POST", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Check if the binding is HTTP-Redirect</summary>
        public static bool IsHttpRedirect(string binding)
        {
            if (string.IsNullOrEmpty(binding))
            {
                return false;
            }

            // Accepts the full SAML URI or the short forms "HTTP-Redirect" and "Redirect", in any
            // case.
            return binding.Equals(HttpRedirect, StringComparison.OrdinalIgnoreCase) ||
                   binding.Equals("HTTP-Redirect", StringComparison.OrdinalIgnoreCase) ||
                   binding.Equals("Redirect", StringComparison.OrdinalIgnoreCase);
        }
    }
}
