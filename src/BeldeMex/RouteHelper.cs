using System.Web;
using System.Web.Routing;

namespace BeldeMex
{
    /// <summary>
    /// Helper class for accessing route parameters.
    /// </summary>
    public static class RouteHelper
    {
        /// <summary>
        /// Gets a value from route data or falls back to query string.
        /// </summary>
        /// <param name="request">The HTTP request.</param>
        /// <param name="routeData">The current route data.</param>
        /// <param name="routeKey">The key to look for in route data.</param>
        /// <param name="queryStringKey">Optional query string key (defaults to same as routeKey).</param>
        /// <returns>The value or null if not found.</returns>
        public static string GetRouteOrQueryValue(this HttpRequest request, RouteData routeData, string routeKey, string queryStringKey = null)
        {
            // First, try route data
            if (routeData?.Values != null && routeData.Values.ContainsKey(routeKey))
            {
                // An empty route value counts as missing, so the query string is tried next.
                var value = routeData.Values[routeKey]?.ToString();
                if (!string.IsNullOrEmpty(value))
                {
                    return value;
                }
            }

            // Fall back to query string
            var queryKey = queryStringKey ?? routeKey;
            // Returns null when the key is absent from both sources.
            return request.QueryString[queryKey];
        }

        /// <summary>
        /// Gets the domain parameter from route or query string.
        /// </summary>
        public static string GetDomainParameter(this HttpRequest request, RouteData routeData)
        {
            // The route uses "domain" while the query string uses the short key "d".
            return request.GetRouteOrQueryValue(routeData, "domain", "d");
        }

        /// <summary>
        /// Checks if this is a routed request (vs query string).
        /// </summary>
        public static bool IsRoutedRequest(RouteData routeData)
        {
            return routeData?.Route != null;
        }

        /// <summary>
        /// Gets the current route name if available.
        /// </summary>
        public static string GetRouteName(RouteData routeData)
        {
            if (routeData?.Route == null)
            {
                return null;
            }

            // Try to get route name from DataTokens
            if (routeData.DataTokens.ContainsKey("RouteName"))
            {
                // Present only when route registration stored a "RouteName" data token; otherwise
                // null even for routed requests.
                return routeData.DataTokens["RouteName"]?.ToString();
            }

            return null;
        }
    }
}
