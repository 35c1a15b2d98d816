using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElsaRix.DirectoryServices.Oidc
{
    /// <summary>
    /// Reads a client registration document (JSON, RFC 7591): client_id, client_name,
    /// redirect_uris, post_logout_redirect_uris, scope (space separated), grant_types and
    /// token_endpoint_auth_method ("none" makes a public client).
    /// </summary>
    public static class OidcClientMetadataImporter
    {
        /// <summary>The metadata of the document; throws when it is no JSON object or a member has the wrong shape.</summary>
        public static OidcClientMetadata Parse(string json)
        {
            // the document must be one JSON object
            JToken document;
            try
            {
                document = JToken.Parse(json ?? string.Empty);
            }
            catch (JsonException ex)
            {
                throw new FormatException("The client metadata is no valid JSON: " + ex.Message, ex);
            }
            JObject root = document as JObject;
            if (root == null)
            {
                throw new FormatException("The client metadata must be a JSON object.");
            }

            // the single values
            OidcClientMetadata metadata = new OidcClientMetadata();
            metadata.ClientId = ReadString(root, "client_id");
            metadata.ClientName = ReadString(root, "client_name");
            metadata.IsPublicClient = string.Equals(ReadString(root, "token_endpoint_auth_method"), "none", StringComparison.Ordinal);

            // the lists; the scopes come as one space separated string
            metadata.RedirectUris = ReadList(root, "redirect_uris");
            metadata.PostLogoutRedirectUris = ReadList(root, "post_logout_redirect_uris");
            metadata.GrantTypes = ReadList(root, "grant_types");
            string scope = ReadString(root, "scope");
            if (scope != null)
            {
                metadata.Scopes = new List<string>(scope.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            }
            return metadata;
        }

        /// <summary>A string member, or null when absent.</summary>
        private static string ReadString(JObject root, string name)
        {
            JToken value = root[name];
            if (value == null || value.Type == JTokenType.Null)
            {
                return null;
            }
            if (value.Type != JTokenType.String)
            {
                throw new FormatException("The member '" + name + "' must be a string.");
            }
            return (string)value;
        }

        /// <summary>An array of strings, or an empty list when absent.</summary>
        private static IList<string> ReadList(JObject root, string name)
        {
            List<string> items = new List<string>();
            JToken value = root[name];
            if (value == null || value.Type == JTokenType.Null)
            {
                return items;
            }
            if (value.Type != JTokenType.Array)
            {
                throw new FormatException("The member '" + name + "' must be an array of strings.");
            }
            foreach (JToken item in value)
            {
                if (item.Type != JTokenType.String)
                {
                    throw new FormatException("The member '" + name + "' must be an array of strings.");
                }
                items.Add((string)item);
            }
            return items;
        }
    }
}
