using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CymeDor.Logging;

namespace CymeDor.Services
{
    /// <summary>
    /// Service for managing related origin requests with in-memory caching
    /// </summary>
    public static class RelatedOriginRequestCache
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(RelatedOriginRequestCache));
        
        // Thread-safe in-memory cache for storing related origins
        private static readonly object _lockObject = new object();
        private static Dictionary<string, CacheEntry> _cache = new Dictionary<string, CacheEntry>();
        
        /// <summary>
        /// Cache entry to store related origins and expiration time
        /// </summary>
        private class CacheEntry
        {
            public List<string> RelatedOrigins { get; set; }
            public DateTime ExpiryTime { get; set; }
        }
        
        /// <summary>
        /// Get related origins for the specified origin with caching
        /// </summary>
        /// <param name="origin">The origin to get related origins for</param>
        /// <param name="cacheTtlSeconds">Time-to-live for cache entries in seconds</param>
        /// <returns>List of related origin strings, empty list if none found, or null if the fetch failed</returns>
        public static async Task<List<string>> GetRelatedOriginsAsync(string origin, int cacheTtlSeconds)
        {
            if (string.IsNullOrWhiteSpace(origin))
            {
                return null;
            }

            string cacheKey = origin.ToLowerInvariant();

            // Thread-safe cache check and cleanup
            lock (_lockObject)
            {
                if (_cache.TryGetValue(cacheKey, out var entry))
                {
                    if (DateTime.UtcNow < entry.ExpiryTime)
                    {
                        LogExtensions.DebugWithContext(_log, $"ROR cache hit for origin: {origin}");
                        return entry.RelatedOrigins;
                    }
                    else
                    {
                        _cache.Remove(cacheKey);
                        LogExtensions.DebugWithContext(_log, $"ROR cache entry expired for origin: {origin}");
                    }
                }
            }

            // Fetch related origins from the well-known endpoint
            var relatedOrigins = await FetchRelatedOriginsAsync(origin);
            
            // Update cache with the fetch result; a failed fetch (null) is not cached, so the
            // next call tries again
            if (relatedOrigins != null)
            {
                lock (_lockObject)
                {
                    var expiryTime = DateTime.UtcNow.AddSeconds(cacheTtlSeconds);
                    _cache[cacheKey] = new CacheEntry
                    {
                        RelatedOrigins = relatedOrigins,
                        ExpiryTime = expiryTime
                    };
                    LogExtensions.DebugWithContext(_log, $"ROR cached for origin: {origin}, expires at: {expiryTime}");
                }
            }
            
            return relatedOrigins;
        }
        
        /// <summary>
        /// Fetch related origins from the well-known endpoint with timeout
        /// </summary>
        /// <param name="origin">The origin to fetch related origins for</param>
        /// <returns>List of related origin strings, or null if fetch failed</returns>
        private static async Task<List<string>> FetchRelatedOriginsAsync(string origin)
        {
            try
            {
                // Construct the URL using origin + /.well-known/webauthn
                // Remove trailing slash from origin if present, then add the path
                string rorUrl = origin.TrimEnd('/') + "/.well-known/webauthn";
                
                LogExtensions.InfoWithContext(_log, $"Fetching ROR from: {rorUrl}");
                
                using (var httpClient = new HttpClient())
                {
                    // Set timeout to 10 seconds
                    httpClient.Timeout = TimeSpan.FromSeconds(10);
                    
                    var response = await httpClient.GetAsync(rorUrl);
                    
                    if (!response.IsSuccessStatusCode)
                    {
                        LogExtensions.WarnWithContext(_log, $"ROR fetch failed with status: {response.StatusCode} for URL: {rorUrl}");
                        return null;
                    }
                    
                    var content = await response.Content.ReadAsStringAsync();
                    
                    if (string.IsNullOrWhiteSpace(content))
                    {
                        LogExtensions.WarnWithContext(_log, $"ROR fetch returned empty content for URL: {rorUrl}");
                        return null;
                    }
                    
                    // Parse JSON response to extract origins array
                    var rorData = JsonConvert.DeserializeObject<RelatedOriginRequestData>(content);
                    
                    if (rorData != null && rorData.RelatedOrigins != null && rorData.RelatedOrigins.Any())
                    {
                        LogExtensions.InfoWithContext(_log, $"ROR fetched successfully, found {rorData.RelatedOrigins.Count} related origins for: {origin}");
                        return rorData.RelatedOrigins;
                    }
                    else
                    {
                        LogExtensions.InfoWithContext(_log, $"ROR fetched but no related origins found for: {origin}");
                        return new List<string>(); // Return empty list instead of null to indicate successful fetch
                    }
                }
            }
            catch (HttpRequestException httpEx)
            {
                LogExtensions.WarnWithContext(_log, $"ROR HTTP request failed for origin: {origin}. Error: {httpEx.Message}");
                return null;
            }
            catch (TaskCanceledException tcEx) when (tcEx.InnerException is TimeoutException)
            {
                LogExtensions.WarnWithContext(_log, $"ROR request timeout for origin: {origin}");
                return null;
            }
            catch (JsonException jsonEx)
            {
                LogExtensions.ErrorWithContext(_log, $"ROR JSON parsing failed for origin: {origin}. Error: {jsonEx.Message}");
                return null;
            }
            catch (Exception ex)
            {
                LogExtensions.ErrorWithContext(_log, $"ROR unexpected error for origin: {origin}. Error: {ex.Message}", ex);
                return null;
            }
        }
        
        /// <summary>
        /// Data model for ROR response
        /// </summary>
        private class RelatedOriginRequestData
        {
            [JsonProperty("origins")]
            public List<string> RelatedOrigins { get; set; }
        }
        
        /// <summary>
        /// Clear all cached entries (useful for testing or maintenance)
        /// </summary>
        public static void ClearCache()
        {
            lock (_lockObject)
            {
                _cache.Clear();
                LogExtensions.InfoWithContext(_log, "ROR cache cleared");
            }
        }
        
        /// <summary>
        /// Clean up expired entries (can be called periodically)
        /// </summary>
        public static void CleanupExpiredEntries()
        {
            lock (_lockObject)
            {
                var now = DateTime.UtcNow;
                var expiredKeys = _cache.Where(kvp => now >= kvp.Value.ExpiryTime).Select(kvp => kvp.Key).ToList();
                
                foreach (var key in expiredKeys)
                {
                    _cache.Remove(key);
                }
                
                if (expiredKeys.Any())
                {
                    LogExtensions.DebugWithContext(_log, $"ROR cache cleanup removed {expiredKeys.Count} expired entries");
                }
            }
        }
    }
}
