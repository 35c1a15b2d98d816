/*
 * Forwards a JSON body as a POST to one fixed URL and returns the reply text, carrying over the
 * caller's Authorization header. One HttpClient is created per instance and shared by every call
 * until Dispose. A non-success status ends the call with an exception instead of returning the
 * reply.
 */
using System;
using System.Collections.Specialized;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using SoltaVex.Logger;

namespace VelraVio.server
{
    public class MessageSender : IDisposable
    {
        private readonly string _url;
        private readonly SPLog _log;
        private readonly HttpClient _httpClient;

        public MessageSender(string url, SPLog log, int timeout)
        {
            _url = url;
            _log = log;
            _httpClient = new HttpClient();
            _httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd("SyleLioID MFA Server Proxy");
            // The timeout is in whole seconds. A zero or negative value makes the setter throw.
            _httpClient.Timeout = new TimeSpan(0, 0, timeout);
        }

        public async Task<string> PostMessage(HttpRequest request, string jsonIn)
        {
            var message = new HttpRequestMessage(HttpMethod.Post, _url)
            {
                Content = new StringContent(jsonIn, Encoding.UTF8, "application/json")
            };
            CopyHeaders(message, message.Headers, request.Headers);

            var responseMessage = await _httpClient.SendAsync(message);

            // A status outside 2xx throws HttpRequestException, and the body is not read.
            responseMessage.EnsureSuccessStatusCode();

            return await responseMessage.Content.ReadAsStringAsync();
        }

        public static void CopyHeaders(object rootTo, HttpRequestHeaders to, NameValueCollection from)
        {
            foreach (var key in from.AllKeys)
            {
                try
                {
                    // The match is case-sensitive, so a header named "authorization" is not
                    // copied.
                    if (key.Equals("Authorization"))
                    {
                        to.Add(key, from[key]);
                    }
                }
                catch
                {
                    // If Add rejects the value, the key without hyphens is tried as a property
                    // name on rootTo through reflection. Any failure there is ignored.
                    try
                    {
                        var lpKey = key.Replace("-", "");
                        var prop = rootTo.GetType().GetProperty(lpKey);
                        prop?.SetValue(rootTo, from[key]);
                    }
                    catch
                    {
                    }
                }
            }
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
