/*
 * Forwards JSON API calls from this page to the internal API server and relays the reply back as
 * received. Page_Load checks the content type, the route values and, for the fido controller,
 * whether fido is enabled, then builds the target URL. ProcessRequest hands that URL to
 * SendRestJson. SendRestJson copies the body and a few headers into an HttpWebRequest and gathers
 * status, content type and body into a ProxyResult. A rejected request ends with a 400 through
 * SendHttpError, and both success and rejection finish the reply with Response.End.
 */
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Services.Audit;
using SoltaVex.Logger;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace VelraVio.server
{

    public partial class apiproxy : spCommonPage
    {
        /// <summary>
        /// Shared by all requests. The delegate handed to the logger writes any message it receives
        /// as a system trace audit record with error severity.
        /// </summary>
        private static readonly SPLog _log = new SPLog((string errorMessage) => { AuditService.WriteAuditRecord(AuditAction.Trace, AuditResultCode.SystemTrace, AuditSeverity.Error, AuditType.System, errorMessage); });

        protected void Page_Load(object sender, EventArgs e)
        {
            WriteTrace("Page_Load()", this);
            // Set only by the general catch. The 400 is then sent once, after the try block has
            // ended.
            bool failed = false;
            try
            {
                //api server url defined in web.config.
                string apiServerBaseUrl = SyleLioConfiguration.ApiServerInternalBaseURL;
                // A missing base URL is only traced and processing continues. The target then
                // becomes a relative "api/..." string, which WebRequest.Create rejects, so the
                // general catch turns it into a 400.
                if (apiServerBaseUrl.IsNullOrEmpty())
                {
                    WriteTrace("Page_Load(): ApiServer.InternalBaseURL not set in appSettings.", this);
                }
                // Only bodies declared as JSON are proxied. Because only the prefix is checked,
                // "application/json; charset=utf-8" passes, while an empty content type is
                // rejected.
                if (!Request.ContentType.StartsWith("application/json"))
                {
                    WriteTrace("Page_Load(): Request is NOT JSON. Ending this request right now.", this);
                    SendHttpError(400);
                    return;
                }

                string controller = (string)this.Page.RouteData.Values["controller"];
                // Both values come from the route that maps to this page; a route value that is
                // absent arrives as null.
                string path = (string)this.Page.RouteData.Values["path"];

                //the route values must stay below the api/ folder of the api server.
                if (controller == null || controller.IndexOf('/') >= 0 || controller.IndexOf('\\') >= 0 || HasDotSegment(controller) || HasDotSegment(path))
                {
                    // This is reached when the controller is missing or contains a slash or
                    // backslash, or when either value has a dot segment. For example, a path of
                    // "x/%2e%2e/y" is rejected.
                    WriteTrace("Page_Load(): Request route is not a valid api route. Ending this request right now.", this);
                    SendHttpError(400);
                    return;
                }

                //simple security check.. don't allow fido access, if not enabled!
                if (controller.Equals("fido", StringComparison.OrdinalIgnoreCase))
                {
                    //fido access attempted, ensure it is enabled
                    if (!SyleLioConfiguration.FidoIsEnabled(PartnerSettings))
                    {
                        // Fido requests are refused while fido is disabled in the partner
                        // settings. The controller was matched ignoring case, so "FIDO" is refused
                        // as well.
                        WriteTrace("Page_Load(): This is a fido request, but fido is NOT enabled. Ending this request right now.", this);
                        SendHttpError(400);
                        return;
                    }
                }

                string destinationEndpoint = apiServerBaseUrl + "api/" + controller + "/" + path;
                WriteTrace("Page_Load(): Request Url: " + destinationEndpoint, this);

                // ProcessRequest ends the reply itself, so control does not return here on
                // success.
                ProcessRequest(destinationEndpoint);
            }
            catch (System.Threading.ThreadAbortException)
            {
                // The stop that Response.End raises passes on, so the reply it ends is not turned
                // into the 400 below.
                throw;
            }
            catch (System.Exception ex)
            {
                // Any other error, including failures that are not web exceptions while contacting
                // the API server, is only traced and then becomes a 400.
                WriteTrace("Page_Load(): Error processing request. " + ex.Message, this);
                failed = true;
            }
            if (failed)
            {
                SendHttpError(400);
            }
        }

        /// <summary>
        /// Unescapes the value before splitting on both slash kinds, so encoded forms are caught.
        /// For example, "a/%2E%2E/b" becomes "a/../b" and returns true, while "a..b" has no lone
        /// dot segment and returns false. Segments are trimmed, so " .. " also counts, and null or
        /// empty input returns false.
        /// </summary>
        private static bool HasDotSegment(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            foreach (var segment in Uri.UnescapeDataString(value).Split('/', '\\'))
            {
                string trimmed = segment.Trim();
                if (trimmed == "." || trimmed == "..")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes only when tracing is on. Each entry holds the client's IP data and the message
        /// text.
        /// </summary>
        private void WriteTrace(string inJson, spCommonPage sp)
        {
            if (_log.TraceOn)
            {
                _log.Trace("apiseverproxy", "apiseverproxy|{0}|{1}", sp.GetIpAddressData().ToString(), inJson);
            }
        }

        /// <summary>
        /// Returns seconds. SendRestJson multiplies the value by 1000, so the default of 10 gives
        /// 10000 ms for both the request timeout and the read/write timeout.
        /// </summary>
        protected int GetProxyRequestTimeout()
        {
            //if a request timeout value is missing. default to 10 seconds
            return SyleLioConfiguration.GetConfigParameterInt("ApiServer.ServerEndPointTimeoutSeconds", 10);
        }

        /// <summary>
        /// Clears anything already buffered, sets the status, substatus and description, then ends
        /// the reply. Response.End raises a thread stop, so code after a call to this method does
        /// not run.
        /// </summary>
        protected void SendHttpError(int statusCode = 400, int statusSubCode = 0, string statusDesc = "Bad Request")
        {
            // Clear the response
            Response.Clear();
            Response.StatusCode = statusCode; // 400
            Response.SubStatusCode = statusSubCode; // Optional: custom substatus
            Response.StatusDescription = statusDesc; // Optional: custom description
            Response.End();
        }

        /// <summary>
        /// Relays the API server's status, description, content type and body even for error
        /// statuses, so a 404 from the API server reaches the client as a 404. A network failure is
        /// audited first and then relayed the same way.
        /// </summary>
        private void ProcessRequest(string destinationEndpoint)
        {
            //The server end point inside the API server.
            var pr = SendRestJson(destinationEndpoint, Request);

            if (pr.IsNetworkError)
            {                
                // The ResponseBody here is the small JSON error text that SendRestJson built from
                // the exception message.
                AuditService.WriteAuditRecord(AuditAction.ValidateAppFido2, AuditResultCode.DiagnosticTrace, AuditSeverity.Error, AuditType.System, $"Network error reaching Api server={destinationEndpoint}. Response={pr.ResponseBody}");
            }

            // Send back the response
            Response.Clear();
            Response.StatusCode = pr.StatusCode;
            Response.StatusDescription = pr.StatusDescription;
            Response.ContentType = pr.ContentType;
            Response.Write(pr.ResponseBody);
            Response.End();
        }

        /// <summary>
        /// Copies only the Authorization, X-Api-Key and sec-CH-UA headers, matched ignoring case;
        /// every other incoming header is dropped. If adding one of them throws, it tries to set a
        /// property on rootTo named after the header without dashes. If that also fails, the
        /// failure is ignored and the header is left out.
        /// </summary>
        public static void CopyHeaders(object rootTo, NameValueCollection to, NameValueCollection from)
        {
            foreach (var key in from.AllKeys)
            {
                try
                {
                    if (key.Equals("Authorization", StringComparison.OrdinalIgnoreCase) || key.Equals("X-Api-Key", StringComparison.OrdinalIgnoreCase) || key.Equals("sec-CH-UA", StringComparison.OrdinalIgnoreCase))
                    {
                        to.Add(key, from[key]);
                    }
                }
                catch
                {
                    try
                    {
                        // For example, "X-Api-Key" would be looked up as a property named
                        // "XApiKey". When no such property exists, GetProperty returns null and
                        // nothing is set.
                        rootTo.GetType().GetProperty(key.Replace("-", ""))?.SetValue(rootTo, from[key]);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns a ProxyResult in one of three shapes. On success it holds the API server's own
        /// reply. If the server answers with an error status, it holds that status and body. If no
        /// reply arrives at all, it holds a 200 with a small JSON error body.
        /// </summary>
        public ProxyResult SendRestJson(string endpoint, HttpRequest request)
        {
            ProxyResult result = new ProxyResult();

            string jsonRequestData;
            WriteTrace("SendRestJson(): Entry", this);

            // Reads the whole incoming body as text up front, so its length can be traced and it
            // can be resent as UTF-8.
            using (var reader = new StreamReader(request.InputStream))
            {
                jsonRequestData = reader.ReadToEnd();
            }
            var requestTimeout = GetProxyRequestTimeout();

            WriteTrace("SendRestJson(): JsonRequest length=" + jsonRequestData.Length, this);

            // Prepare the request
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(endpoint);
            // The content type and method are copied from the incoming request, so a PUT stays a
            // PUT.
            httpWebRequest.ContentType = request.ContentType;
            httpWebRequest.Method = request.HttpMethod; //"POST"
            httpWebRequest.Timeout = requestTimeout * 1000;
            httpWebRequest.ReadWriteTimeout = requestTimeout * 1000;

            //copying across the Authorization header
            CopyHeaders(httpWebRequest, httpWebRequest.Headers, request.Headers);

            try
            {
                // Include the request body for POST or PUT methods
                if (!string.IsNullOrEmpty(jsonRequestData))
                {
                    // Only POST and PUT forward a body. For other methods, any body read above is
                    // dropped, and an empty body is never written.
                    if (request.HttpMethod == "POST" || request.HttpMethod == "PUT")
                    {
                        var requestBytes = Encoding.UTF8.GetBytes(jsonRequestData);
                        // ContentLength is the UTF-8 byte count, not the character count: "é" is
                        // one character but two bytes.
                        httpWebRequest.ContentLength = requestBytes.Length;

                        using (var httpStreamRequest = httpWebRequest.GetRequestStream())
                        {
                            WriteTrace($"SendRestJson(): Writing data. Timeout(MS)={httpWebRequest.Timeout}", this);
                            httpStreamRequest.Write(requestBytes, 0, requestBytes.Length);
                        }
                    }
                }

                // Get the response
                WriteTrace("SendRestJson(): httpWebRequest.GetResponse()", this);
                // HttpWebRequest throws a WebException for error statuses such as 404 or 500, so
                // only success statuses reach the lines below.
                var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                result.StatusCode = (int)httpResponse.StatusCode;
                result.StatusDescription = httpResponse.StatusDescription;
                // If the API server sends no content type, the reply is labelled as UTF-8 JSON.
                result.ContentType = httpResponse.ContentType ?? "application/json; charset=utf-8";

                using (var httpStreamResponse = httpResponse.GetResponseStream())
                {
                    if (httpStreamResponse != null)
                    {
                        WriteTrace("SendRestJson(): httpStreamResponse!=null", this);
                        using (var streamReader = new StreamReader(httpStreamResponse))
                        {
                            result.ResponseBody = streamReader.ReadToEnd();
                            WriteTrace("SendRestJson(): httpStreamResponse response length=" + result.ResponseBody.Length, this);
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                // A WebException that carries a Response means the API server answered with an
                // error status. That status, description and body are passed through as received.
                var errorResponse = (HttpWebResponse)ex.Response;
                if (errorResponse != null)
                {
                    // Handle non-success status codes
                    result.StatusCode = (int)errorResponse.StatusCode;
                    result.StatusDescription = errorResponse.StatusDescription;
                    result.ContentType = errorResponse.ContentType ?? "application/json; charset=utf-8";
                    using (var responseStream = errorResponse.GetResponseStream())
                    {
                        if (responseStream != null)
                        {
                            using (var reader = new StreamReader(responseStream))
                            {
                                result.ResponseBody = reader.ReadToEnd();
                            }
                        }
                    }

                    WriteTrace($"SendRestJson(): Proxying error response. StatusCode={result.StatusCode}", this);
                }
                else
                {
                    // This branch handles no response at all, as with a timeout or a refused
                    // connection. The caller gets status 200 and a JSON body whose statusCode 9999
                    // marks the failure, and ProcessRequest audits it.
                    result.IsNetworkError = true;
                    result.StatusCode = 200;
                    result.ContentType = "application/json; charset=utf-8";
                    // JavaScriptStringEncode escapes quotes and backslashes in the exception
                    // message, so the hand-built body stays valid JSON.
                    result.ResponseBody = $"{{\"statusCode\": 9999, \"message\": \"{HttpUtility.JavaScriptStringEncode(ex.Message)}\"}}";

                    WriteTrace($"SendRestJson(): Network error. Message={ex.Message}", this);
                }
            }
            return result;
        }
    }
}
