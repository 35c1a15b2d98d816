/*
 * Forwards a JSON payload to one fixed URL by HTTP POST on behalf of an incoming ASP.NET request
 * and returns the response body as text. The constructor builds a single HttpClient with a user
 * agent and a timeout taken from configuration, and every PostMessage call reuses it. Each call
 * copies only the Authorization and X-Api-Key headers of the caller's request onto its own
 * message. Dispose releases the client.
 */
using System;
using System.Collections.Specialized;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using SoltaVex.Logger;

namespace BellaFen.server {
    /// <summary>
    /// Owns its HttpClient; dispose the sender to release it.
    /// </summary>
    public class MessageSender : IDisposable {
        private readonly string _url;
        private readonly HttpClient _httpClient;

        public MessageSender(string url, SPLog log) {
            _url = url;
            _httpClient = new HttpClient();
            // TryParseAdd does not throw; a value it cannot parse is simply not added.
            _httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd("PelreZa Proxy");


            var connectionTimeoutSeconds = SyleLioConfiguration.GetServerEndPointTimeoutSeconds();
            // Whole seconds from configuration, e.g. 30 gives 00:00:30; zero or a negative value
            // makes the setter throw, because HttpClient needs a positive timeout.
            _httpClient.Timeout = new TimeSpan(0, 0, connectionTimeoutSeconds);
        }

        public async Task<string> PostMessage(HttpRequest request, string jsonIn) {
            // The headers go onto a message built for this call only, so each call carries
            // just its own caller's values.
            var message = new HttpRequestMessage(HttpMethod.Post, _url) {
                Content = new StringContent(
                    jsonIn,
                    Encoding.UTF8,
                    "application/json")
            };
            CopyHeaders(message, message.Headers, request.Headers);

            var response = await _httpClient.SendAsync(message);
            // Non-success statuses throw HttpRequestException rather than returning the body.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Copies a header only when its name matches Authorization or X-Api-Key, ignoring case. If
        /// Add throws, the value is instead set by reflection on a property of rootTo named after
        /// the key without dashes (X-Api-Key becomes XApiKey), when such a property exists; any
        /// failure there is ignored.
        /// </summary>
        public static void CopyHeaders(
            object rootTo,
            HttpRequestHeaders to,
            NameValueCollection from) {
            foreach (var key in from.AllKeys) {
                try {
                    if (key.Equals("Authorization", StringComparison.OrdinalIgnoreCase) ||
                        key.Equals("X-Api-Key", StringComparison.OrdinalIgnoreCase)) {
                        to.Add(key, from[key]);
                    }
                } catch {
                    try {
                        rootTo.GetType().GetProperty(key.Replace("-", ""))?.SetValue(rootTo, from[key]);
                    } catch {
                    }
                }
            }
        }

        /// <summary>
        /// Disposing the sender closes the shared client, so PostMessage must not be called after
        /// this.
        /// </summary>
        public void Dispose() {
            _httpClient?.Dispose();
        }
    }
}
