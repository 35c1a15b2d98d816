/*
 * Forwards a JSON body to one fixed URL over an HttpClient owned by the instance, copying the
 * inbound request's Authorization header onto each outgoing message and returning the response
 * body as a string. The constructor sets the user agent and a configured timeout. The caller
 * disposes the instance to release the client.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using SyleLioClassLib.Configuration;
using SoltaVex.Logger;

namespace BeldeMex.Fido
{
    public class MessageSender : IDisposable
    {
        private readonly string _url;
        private readonly SPLog _log;
        private readonly HttpClient httpClient;

        public MessageSender(string url, SPLog log)
        {
            _url = url;
            _log = log;
            httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd("SyleLioID Proxy");

            // Timeout comes from FIDO2.ServerEndPointTimeoutSeconds and defaults to 10, which
            // gives a 10-second TimeSpan.
            int timeoutSec = SyleLioConfiguration.GetConfigParameterInt("FIDO2.ServerEndPointTimeoutSeconds", 10);
            httpClient.Timeout = new TimeSpan(0, 0, timeoutSec);
        }

        private void WriteTrace(String inJson, spCommonPage sp)
        {
            if (_log.TraceOn)
            {
                _log.Trace("serverfido2", "FidoServerProxy|{0}|{1}", sp.GetIpAddressData().ToString(), inJson);
            }
        }

        public async Task<string> PostMessage(HttpRequest request, string jsonIn)
        {
            // Headers are added to this request's message only, so they do not carry over to
            // later posts through this instance.
            var httpContent = new StringContent(jsonIn, Encoding.UTF8, "application/json");
            using var requestMessage = new HttpRequestMessage(HttpMethod.Post, _url) { Content = httpContent };
            CopyHeaders(requestMessage, requestMessage.Headers, request.Headers);

            var response = await httpClient.SendAsync(requestMessage);
            // A non-success status throws HttpRequestException here, so the caller never receives
            // an error body as a string.
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsStringAsync();
        }

        public static void CopyHeaders(object rootTo, HttpRequestHeaders to, NameValueCollection from)
        {
            foreach (var key in from.AllKeys)
            {
                try
                {
                    // Only a header named exactly Authorization (case-sensitive) is added; every
                    // other key is passed over.
                    if (key.Equals("Authorization"))
                        to.Add(key, from[key]);
                }
                catch
                {
                    // If Add throws, this sets a property on rootTo named after the header with
                    // hyphens removed; any failure is swallowed, so copying never throws.
                    try
                    {
                        rootTo.GetType().GetProperty(key.Replace("-", "")).SetValue(rootTo, from[key]);
                    }
                    catch
                    {
                    }
                }
            }
        }

        public void Dispose()
        {
            httpClient?.Dispose();
        }
    }
}
