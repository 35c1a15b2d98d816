using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Caching;



namespace BeldeMex.Oidc
{
    /// <summary>
    /// A small sliding-window request rate limiter for the OIDC endpoints. Each caller key keeps the
    /// timestamps of its requests inside the current window in the ASP.NET runtime cache.
    /// </summary>
    internal static class OidcRateLimiter
    {
        internal const int DefaultPermitLimit = 30;
        internal static readonly TimeSpan DefaultWindow = TimeSpan.FromMinutes(1);

        private const string CacheKeyPrefix = "OidcRateLimit::";

        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Evaluates whether the supplied caller key is allowed another request in the current
        /// window. Returns true when the request may proceed; false when the limit has been hit.
        /// An empty caller key is always allowed.
        /// </summary>
        internal static bool IsAllowed(string callerKey, int permitLimit = DefaultPermitLimit, TimeSpan? window = null)
        {
            TimeSpan effectiveWindow = window ?? DefaultWindow;

            if (string.IsNullOrWhiteSpace(callerKey))
            {
                return true;
            }

            System.Web.Caching.Cache cache = HttpRuntime.Cache;
            if (cache == null)
            {
                // No cache available; fail open rather than blocking the request, since a
                // cache-less context cannot enforce a per-caller window anyway.
                return true;
            }

            string cacheKey = CacheKeyPrefix + callerKey;
            DateTime nowUtc = DateTime.UtcNow;
            DateTime windowStart = nowUtc.Subtract(effectiveWindow);

            // The read, prune and write happen under one lock, so two requests with the same key
            // in this application domain cannot both see a count below the limit.
            lock (SyncRoot)
            {
                var timestamps = cache[cacheKey] as List<DateTime> ?? new List<DateTime>();
                // The comparison is strict, so a request exactly one window old no longer counts.
                timestamps = timestamps.Where(t => t > windowStart).ToList();

                // A permitLimit of zero or less denies every request. Denied requests are not
                // recorded, so a caller at the limit gets through once its oldest timestamp ages
                // out.
                if (timestamps.Count >= permitLimit)
                {
                    Store(cache, cacheKey, timestamps, effectiveWindow);
                    return false;
                }

                timestamps.Add(nowUtc);
                Store(cache, cacheKey, timestamps, effectiveWindow);
                return true;
            }
        }

        /// <summary>
        /// Builds a caller key from the client IP, prefixed with the scope when one is given.
        /// Returns null when no client IP is available.
        /// </summary>
        internal static string BuildCallerKey(string clientIp, string scope)
        {
            // A null key makes IsAllowed let the request through.
            string ip = string.IsNullOrWhiteSpace(clientIp) ? null : clientIp.Trim();
            if (ip == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(scope))
            {
                // Prefixing the scope gives each scope its own count for the same IP.
                return scope + "|" + ip;
            }

            return ip;
        }

        private static void Store(System.Web.Caching.Cache cache, string cacheKey, List<DateTime> timestamps, TimeSpan window)
        {
            // The entry expires one window after the last write, when every timestamp in it would
            // have been pruned anyway. Low priority lets the cache evict it early, which resets
            // that caller's count.
            cache.Insert(
                cacheKey,
                timestamps,
                null,
                DateTime.UtcNow.Add(window),
                System.Web.Caching.Cache.NoSlidingExpiration,
                CacheItemPriority.Low,
                null);
        }
    }
}
