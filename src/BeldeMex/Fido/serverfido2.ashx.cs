/*
 * Proxies FIDO2 JSON calls. Page_Load checks that FIDO is enabled and the request is JSON, reads
 * two route values, and rejects dot segments. It then builds a target URL under api/fido/v2 on the
 * configured internal API base, and ProcessRequest relays the body and selected headers through
 * SendRestJson. The upstream body is written back verbatim, or a small JSON error object when a
 * WebException occurs. Steps are traced to the diagnostic trace and, when enabled, to the shared
 * static log.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.UI;
using Microsoft.CSharp.RuntimeBinder;
using SyleLioClassLib;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Services.Audit;
using SoltaVex.Logger;

namespace BeldeMex.Fido
{
    public class serverfido2 : spCommonPage
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        /// <summary>
        /// One logger is shared by all requests; its callback writes each message it receives to
        /// the audit store as an error-severity system trace record.
        /// </summary>
        private static readonly SPLog _log = new SPLog(errorMessage =>
        {
            AuditService.WriteAuditRecord(
                AuditAction.Trace,
                AuditResultCode.SystemTrace,
                AuditSeverity.Error,
                AuditType.SystemTrace,
                errorMessage);
        });

        /// <summary>
        /// Raises the <see cref="E:Load" /> event.
        /// </summary>
        /// <param name="e">An <see cref="T:System.EventArgs" /> object that contains the event data.</param>
        protected void Page_Load(Object sender, EventArgs e)
        {
            string requestType = null;
            string requestSubType = null;

            WriteTrace("Page_Load()", this);

            if (!FidoConfig.IsEnabled())
            {
                WriteTrace("Page_Load() - Fido is NOT enabled.", this);
                SendHttpError(400, 0, "Bad Request");
                return;
            }
            WriteTrace("Page_Load() - Fido IS enabled.", this);

            // A missing or non-string route value would throw here; the empty catch leaves it
            // null, and CreateFido2Url then turns null into an empty path segment.
            try
            {
                requestType = (String)this.Page.RouteData.Values["requestType"];
                requestSubType = (String)this.Page.RouteData.Values["requestSubType"];
            }
            catch (Exception)
            {
            }

            // Non-JSON requests end here without this handler writing a body or setting an error
            // status.
            if (!Request.ContentType.Contains("json"))
                return;

            WriteTrace("Page_Load() - Request is JSON", this);

            // Checked before URL building because Uri.EscapeDataString leaves dots unchanged, so a
            // '.' or '..' segment would reach the upstream path as is.
            if (IsDotSegment(requestType) || IsDotSegment(requestSubType))
            {
                WriteTrace("Page_Load() - Invalid request path.", this);
                SendHttpError(400, 0, "Bad Request");
                return;
            }

            ProcessRequest(CreateFido2Url(requestType, requestSubType));
        }

        private void WriteTrace(String inJson, spCommonPage sp)
        {
            SsoUtil.WriteDiagnosticTrace(String.Format("serverfido2.cs: {0} | {1}", sp.GetIpAddressData(), inJson));
            if (_log.TraceOn)
            {
                _log.Trace("serverfido2", "FidoServerProxy|{0}|{1}", sp.GetIpAddressData().ToString(), inJson);
            }
        }
        protected String CreateFido2Url(String requestType, String requestSubType)
        {
            string endpoint = SyleLioClassLib.Configuration.SyleLioConfiguration.ApiServerInternalBaseURL;
            // When no internal base URL is configured, a built-in default base is used; the base
            // must end with a slash because the path is appended directly.
            if (endpoint.IsNullOrEmpty())
                endpoint = "https://api.idp-service.example/";

            // Each segment is escaped separately: requestType 'register' and requestSubType
            // 'begin' give base + 'api/fido/v2/register/begin', and a value 'a/b' becomes 'a%2Fb',
            // so it cannot add a path level.
            string fido2EndpointUrl = endpoint + "api/fido/v2/" + Uri.EscapeDataString(requestType ?? String.Empty) + "/" + Uri.EscapeDataString(requestSubType ?? String.Empty);

            WriteTrace("CreateFido2Url() - Fido2 endpoint=" + fido2EndpointUrl, this);

            return fido2EndpointUrl;
        }
        private static bool IsDotSegment(String value)
        {
            // Trimming first means ' .. ' is caught too, while '...' is not a dot segment and
            // passes.
            return value != null && (value.Trim() == "." || value.Trim() == "..");
        }

        protected void SendHttpError(int statusCode = 400, int statusSubCode = 0, string statusDesc = "Bad Request")
        {
            // Clearing buffered output first leaves the client only the status code and
            // description.
            Response.Clear();
            Response.StatusCode = statusCode;
            Response.SubStatusCode = statusSubCode;
            Response.StatusDescription = statusDesc;
            Response.End();
        }

        private Object FormatError(String type, String msg, Int16 rc)
        {
            return new server_response(type, msg, rc);
        }


        /// <summary>
        /// Processes the request.
        /// </summary>
        private void ProcessRequest(String fido2EndPoint)
        {
            string response = "";

            // Only WebException is caught. HttpWebRequest raises it for timeouts, connection
            // failures and upstream error status codes; other exceptions leave this method.
            try
            {
                var httpWResponse = SendRestJson(fido2EndPoint, Request, out response);
            }
            catch (WebException webEx)
            {
                // For an upstream error status the exception carries the response, whose status is
                // traced before it is closed; for network failures it is null and only the message
                // is traced.
                var httpWResponse = (HttpWebResponse)webEx.Response;
                if ( httpWResponse != null)
                {
                    var httpStatus = httpWResponse.StatusCode;
                    var httpStatusDesc = httpWResponse.StatusDescription;
                    WriteTrace("ProcessRequest() - WebException=" + webEx.Message + " StatusCode=" + httpStatus + " StatusDescription" + httpStatusDesc, this);
                    httpWResponse.Close();
                }
                else
                {
                    WriteTrace("ProcessRequest() - WebException=" + webEx.Message, this);
                }
                // The error JSON carries statusCode 9999 and the message escaped by
                // JavaScriptStringEncode, so quotes or backslashes in it cannot break the JSON
                // string.
                response = "{";
                response += "\"statusCode\": 9999, \"message\": \"" + HttpUtility.JavaScriptStringEncode(webEx.Message) + "\"";
                response += "}";

                WriteTrace("ProcessRequest() - Sending response=" + response, this);
            }

            Response.Clear();
            Response.ContentType = "application/json; charset=utf-8";
            Response.Write(response);
            Response.End();
        }

        public static void CopyHeaders(object rootTo, NameValueCollection to, NameValueCollection from)
        {
            foreach (var key in from.AllKeys)
            {
                try
                {

                    // Only Authorization and X-Api-Key, matched case-insensitively, are forwarded.
                    // If Add throws, the fallback sets a same-named property on rootTo with
                    // hyphens removed, and errors there are ignored.
                    if (key.Equals("Authorization", StringComparison.OrdinalIgnoreCase) || key.Equals("X-Api-Key", StringComparison.OrdinalIgnoreCase))
                        to.Add(key, from[key]);
                }
                catch
                {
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

        public HttpWebResponse SendRestJson(string endpoint, HttpRequest request, out string response)
        {
            WriteTrace("SendRestJson() - Entry", this);

            string jsonRequest;
            using (var inputStream = new StreamReader(request.InputStream))
            {
                jsonRequest = inputStream.ReadToEnd();
            }

            int timeoutSec = SyleLioConfiguration.GetConfigParameterInt("FIDO2.ServerEndPointTimeoutSeconds", 10);
            WriteTrace(String.Format("SendRestJson() - JsonRequest={0}", jsonRequest), this);

            var httpWebRequest = (HttpWebRequest)WebRequest.Create(endpoint);
            httpWebRequest.ContentType = request.ContentType;
            httpWebRequest.Method = request.HttpMethod;
            // HttpWebRequest.Timeout is in milliseconds, so the default of 10 seconds becomes
            // 10000.
            httpWebRequest.Timeout = timeoutSec * 1000;

            CopyHeaders(httpWebRequest, httpWebRequest.Headers, request.Headers);

            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                WriteTrace(String.Format("SendRestJson() - streamWriter.Write={0} Timeout(MS)={1}", jsonRequest, httpWebRequest.Timeout), this);
                streamWriter.Write(jsonRequest);
                streamWriter.Flush();
                streamWriter.Close();
            }

            WriteTrace("SendRestJson() - httpWebRequest.GetResponse()", this);
            // GetResponse raises WebException on upstream error status codes; ProcessRequest
            // handles it.
            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            Stream httpStreamResponse = httpResponse.GetResponseStream();
            if (httpStreamResponse != null)
            {
                WriteTrace("SendRestJson() - httpStreamResponse!=null", this);
                using (var streamReader = new StreamReader(httpStreamResponse))
                {
                    response = streamReader.ReadToEnd();
                    WriteTrace("SendRestJson() - httpStreamResponse response=" + response, this);
                }
            }
            else
            {
                WriteTrace("SendRestJson() - httpWebRequest.GetResponse()=null", this);
                // With no stream, this fixed text stands in for a body, and ProcessRequest writes
                // it out unchanged.
                response = "httpResponse.GetResponseStream() == null ";
            }
            return httpResponse;
        }
    }
}
