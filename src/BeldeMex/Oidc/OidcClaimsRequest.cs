using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyleLioClassLib.Extensions;
using System;
using System.Collections.Generic;

namespace BeldeMex.Oidc
{
    /// <summary>
    /// Parses the OIDC §5.5 <c>claims</c> request parameter. The parameter is a JSON object with a
    /// <c>userinfo</c> member whose keys are the individual claim names the client is asking for.
    /// Only the names of the keys are consumed; their values are not inspected. Malformed JSON
    /// yields an empty set.
    /// </summary>
    internal static class OidcClaimsRequest
    {
        /// <summary>
        /// Returns the set of claim names the client asked for in the <c>userinfo</c> member of the
        /// <c>claims</c> parameter. Empty when the parameter is missing, unparseable, or has no
        /// <c>userinfo</c> member (OpenID Connect Core 1.0 §5.5.1).
        /// </summary>
        internal static ISet<string> GetUserInfoClaimNames(string claimsJson)
        {
            return GetClaimNamesForMember(claimsJson, "userinfo");
        }

        private static ISet<string> GetClaimNamesForMember(string claimsJson, string memberName)
        {
            // Ordinal comparison makes claim names case-sensitive, so "email" and "Email" are kept
            // as separate entries.
            var names = new HashSet<string>(StringComparer.Ordinal);
            if (claimsJson.IsNullOrEmpty())
            {
                return names;
            }

            try
            {
                // A top-level array or scalar is not a JObject, so it gives an empty set rather
                // than an exception.
                JObject root = JToken.Parse(claimsJson) as JObject;
                // A userinfo member that is null, an array or a scalar is treated as absent.
                JObject member = root?[memberName] as JObject;
                if (member != null)
                {
                    foreach (JProperty prop in member.Properties())
                    {
                        // Empty property names are skipped. Duplicates collapse in the set.
                        if (!prop.Name.IsNullOrEmpty())
                        {
                            names.Add(prop.Name);
                        }
                    }
                }
            }
            catch (JsonException)
            {
                // Malformed claims parameter: ignore it and return the names gathered so far.
            }

            return names;
        }
    }
}
