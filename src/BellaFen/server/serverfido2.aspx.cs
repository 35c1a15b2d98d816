/*
 * Acts as a JSON proxy between the browser and a FIDO2 service. Page_Load checks that FIDO is
 * enabled, takes requestType and requestSubType from route data and continues only for JSON
 * content types. CreateFido2Url builds the service URL, and ProcessRequest hands it to
 * SendRestJson, which forwards the raw body, method, content type and two auth headers; the
 * service's reply is written back as the page response. A WebException becomes a small JSON error
 * body with statusCode 9999, and each step is logged with the caller's IP.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace BellaFen.server {
    public partial class serverfido2 : spCommonPage {
        protected HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e) {
            string requestType = null;
            string requestSubType = null;

            WriteTrace("Page_Load()");

            // When FIDO is disabled, the request is answered with 400 Bad Request and ended before
            // route data is read.
            if (!SyleLioConfiguration.IsFidoEnabled()) {
                WriteTrace("Page_Load() - Fido is NOT enabled.");
                SendHttpError();
                return;
            }

            WriteTrace("Page_Load() - Fido IS enabled.");
            // Missing route values cast to null and stay null; they become empty path segments in
            // CreateFido2Url.
            try {
                requestType = (string)this.Page.RouteData.Values["requestType"];
                requestSubType = (string)this.Page.RouteData.Values["requestSubType"];
            } catch (Exception) {
            }

            // Requests whose content type lacks "json" return here without proxying, and this page
            // writes nothing for them.
            if (!Request.ContentType.Contains("json")) {
                return;
            }

            WriteTrace("Page_Load() - Request is JSON");
            var fidoEndPoint = CreateFido2Url(requestType, requestSubType);
            ProcessRequest(fidoEndPoint);
        }

        private void WriteTrace(string inJson) {
            Logging.WriteTraceFile("serverfido2", "FidoServerProxy|" + GetCallingIpAddress() + "|" + inJson);
        }

        protected string CreateFido2Url(string requestType, string requestSubType) {
            // A trailing slash is added when missing, so base "x" with register and begin yields
            // "x/api/fido/v2/register/begin". An empty setting uses the built-in default host.
            var domainAPIEndpoint = SyleLioConfiguration.Fido2EndPoint;
            if (String.IsNullOrEmpty(domainAPIEndpoint)) {
                domainAPIEndpoint = "https://cloud.fido-provider.example/";
            } else if (!domainAPIEndpoint.EndsWith("/")) {
                domainAPIEndpoint = domainAPIEndpoint + "/";
            }

            var fido2Url = domainAPIEndpoint + "api/fido/v2/" + EncodePathSegment(requestType) + "/" + EncodePathSegment(requestSubType);
            WriteTrace("CreateFido2Url() - Fido2 endpoint=" + fido2Url);
            return fido2Url;
        }

        /// <summary>
        /// Escapes the value as a single path segment, so "a/b" becomes "a%2Fb" and cannot add a
        /// path level; null becomes an empty segment.
        /// </summary>
        private static string EncodePathSegment(string value) {
            return Uri.EscapeDataString(value ?? string.Empty);
        }

        protected void SendHttpError(
            int statusCode = (int)HttpStatusCode.BadRequest,
            int statusSubCode = 0,
            string statusDesc = "Bad Request") {
            Response.Clear();
            Response.StatusCode = statusCode;
            Response.SubStatusCode = statusSubCode;
            Response.StatusDescription = statusDesc;
            Response.End();
        }

        /// <summary>
        /// Only WebException is caught, and other exceptions from SendRestJson propagate. The body
        /// written out comes either from the service or from the error branch.
        /// </summary>
        private void ProcessRequest(string fido2EndPoint) {
            string responseFromServer;
            HttpStatusCode httpStatusCode = HttpStatusCode.ServiceUnavailable;
            string httpResponseDesc = "Service Unavailable";
            try {
                SendRestJson(fido2EndPoint, Request, out responseFromServer, out httpStatusCode, out httpResponseDesc);
            } catch (WebException wex) {
                // A WebException for an HTTP error status carries the service's response, which is
                // logged and closed here. Timeouts and connection failures carry no response.
                var httpWReq = (HttpWebResponse)wex.Response;
                if (httpWReq != null) {
                    httpStatusCode = httpWReq.StatusCode;
                    httpResponseDesc = httpWReq.StatusDescription;
                    WriteTrace(
                        $"ProcessRequest() - WebException={wex.Message} StatusCode={httpWReq.StatusCode} StatusDescription={httpWReq.StatusDescription}");
                    httpWReq.Close();
                } else {
                    WriteTrace($"ProcessRequest() - WebException={wex.Message}");
                }

                responseFromServer = "{";
                responseFromServer +=
                    "\"statusCode\": 9999, \"message\": \"" + HttpUtility.JavaScriptStringEncode(wex.Message) + "\"";
                responseFromServer += "}";
                WriteTrace($"ProcessRequest() - Sending response={responseFromServer}");
            }

            Response.Clear();
            Response.ContentType = "application/json; charset=utf-8";
            Response.Write(responseFromServer);
            Response.End();
        }

        public void SendRestJson(
            string endpoint,
            HttpRequest request,
            out string response,
            out HttpStatusCode httpStatusCode,
            out string httpResponseDesc) {
            httpStatusCode = HttpStatusCode.ServiceUnavailable;
            httpResponseDesc = "Service Unavailable";
            WriteTrace("SendRestJson() - Entry");
            dynamic jsonReq;
            // The whole incoming body is read into one string and sent on unchanged.
            using (var sr = new StreamReader(request.InputStream)) {
                jsonReq = sr.ReadToEnd();
            }

            int connectionTimeoutSeconds = SyleLioConfiguration.GetServerEndPointTimeoutSeconds();

            WriteTrace($"SendRestJson() - JsonRequest={jsonReq}");

            var httpWebRequest = (HttpWebRequest)WebRequest.Create(endpoint);
            httpWebRequest.ContentType = request.ContentType;
            httpWebRequest.Method = request.HttpMethod;
            // The setting is in seconds and Timeout is in milliseconds, so 30 becomes 30000.
            httpWebRequest.Timeout = connectionTimeoutSeconds * 1000;
            CopyHeaders(httpWebRequest, httpWebRequest.Headers, request.Headers);

            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream())) {
                WriteTrace($"SendRestJson() - streamWriter.Write={jsonReq} Timeout(MS)={httpWebRequest.Timeout}");
                streamWriter.Write(jsonReq);
                streamWriter.Flush();
                streamWriter.Close();
            }

            WriteTrace("SendRestJson() - httpWebRequest.GetResponse()");
            // GetResponse throws WebException for error status codes, so only non-error replies
            // reach this block.
            using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse()) {
                httpStatusCode = httpResponse.StatusCode;
                httpResponseDesc = httpResponse.StatusDescription;
                using (var httpStreamResponse = httpResponse.GetResponseStream()) {
                    WriteTrace("SendRestJson() - httpWebRequest.GetResponse()");
                    if (httpStreamResponse != null) {
                        WriteTrace("SendRestJson() - httpStreamResponse!=null");
                        using (var streamReader = new StreamReader(httpStreamResponse)) {
                            response = streamReader.ReadToEnd();
                            WriteTrace($"SendRestJson() - httpStreamResponse response={response}");
                        }
                    } else {
                        WriteTrace("SendRestJson() - httpWebRequest.GetResponse()=null");
                        response = "httpResponse.GetResponseStream() == null ";
                    }
                }
            }
        }

        /// <summary>
        /// Only Authorization and X-Api-Key are forwarded. If Add throws for one of them, the
        /// fallback sets a property on rootTo named after the key with hyphens removed, such as
        /// XApiKey, and skips it when no such property exists.
        /// </summary>
        public static void CopyHeaders(
            object rootTo,
            NameValueCollection to,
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
    }
}
