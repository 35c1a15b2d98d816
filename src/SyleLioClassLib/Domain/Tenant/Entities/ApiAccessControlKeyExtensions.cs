using System.Collections.Generic;
using System.Linq;

namespace SyleLioClassLib.Domain.Tenant.Entities
{
    /// <summary>Choosing the API keys an integration can work with.</summary>
    public static class ApiAccessControlKeyExtensions
    {
        /// <summary>The keys that hold every one of the required permissions, in their order.</summary>
        public static IEnumerable<ApiAccessControlKey> Filter(this IEnumerable<ApiAccessControlKey> keys, IEnumerable<ApiPermission> requiredPermissions)
        {
            // The list is read once, since the filter runs it for each key.
            List<ApiPermission> required = requiredPermissions.ToList();
            return keys.Where(key => required.All(permission => key.HasPermission(permission))).ToList();
        }
    }
}
