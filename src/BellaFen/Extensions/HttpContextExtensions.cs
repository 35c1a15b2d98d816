/*
 * Picks the client IP for a request: the first entry of the X-Forwarded-For header when present,
 * otherwise REMOTE_ADDR, otherwise null.
 */
using System.Web;

namespace BellaFen.Extensions {
    public static class HttpContextExtensions {
        public static string GetClientIpAddress(this HttpContext context) {
            string ip = null;
            if (context.Request.ServerVariables["HTTP_X_FORWARDED_FOR"].IsNullOrEmpty()) {
                if (!context.Request.ServerVariables["REMOTE_ADDR"].IsNullOrEmpty()) {
                    ip = context.Request.ServerVariables["REMOTE_ADDR"];
                }
            } else {
                // The first entry is returned as written and is not trimmed, so for a header value
                // "a, b" the result is "a".
                var forwardedData = context.Request.ServerVariables["HTTP_X_FORWARDED_FOR"].Split(',');
                if (forwardedData.Length > 0) {
                    ip = forwardedData[0];
                }
            }

            return ip;
        }
    }
}
