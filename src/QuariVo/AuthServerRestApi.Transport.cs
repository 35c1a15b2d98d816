/*
 * Sends JSON requests to the authentication server by HTTP POST and turns each reply into a
 * success flag plus response or error text. SyncEventLog builds an event_log_sync_start request
 * and sends it through SendRestJson, which blocks on SendRestJsonAsync. It then reads message,
 * severity and resultCode from the parsed reply. The shared _useHttpHeader flag decides whether
 * credentials travel in the JSON body or in a Basic Authorization header, and a non-empty
 * ProxyAddress routes requests through a WebProxy. Two obsolete senders, one built on WebClient
 * and one on HttpWebRequest, keep the same contract of a bool plus text.
 */
using System;
using System.Net;
using System.Text;
using System.Net.Http;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;

using SoltaVex.Logger;
using System.IO;

namespace QuariVo
{
    public partial class AuthServerRestApi
    {
        /// <summary>
        /// Synchronously synchronize the local event log with the authentication server.
        /// </summary>
        /// <returns> true if successful</returns> 
        /// <param name="syncItem">sync item</param> 
        public bool SyncEventLog(out EventSyncItem syncItem)
        {
            // The out parameter is assigned before anything can throw, so callers get an empty
            // item on every failure path, including the catch below.
            syncItem = new EventSyncItem();
            try
            {
                // When _useHttpHeader is true, both credential properties are null, so credentials
                // reach the server only through the header set by SetBasicHttpAuthorizationHeader;
                // otherwise they ride in the body.
                var objectSerialize = new
                {
                    type = "event_log_sync_start",
                    spAccountLoginName = _useHttpHeader ? null : LoginName,
                    spAccountLoginKey = _useHttpHeader ? null : LoginKey,
                };
                string syncRequest = this.CreateJsonFromObject(objectSerialize);

                // Only the length is traced, so the body with its possible login key stays out of
                // the trace file.
                WriteTraceFile("", "[AuthServerRestApi] SyncEventLog Request length: {0}", syncRequest?.Length ?? 0);

                // SendRestJson returns false for network errors, timeouts, non-JSON content types
                // and non-success statuses alike, and restResponse then holds the error text
                // passed on to FormatSendRestRequestFailed.
                if (SendRestJson(syncRequest, out string restResponse, EndPoint))
                {
                    dynamic syncResponse = this.ParseDynamicResponse(restResponse);
                    // The result decides both whether the reply fields are copied into syncItem
                    // and what this method returns.
                    dynamic isValidResponse = this.GetReponseCode(syncResponse, "event_log_sync_start");

                    if (isValidResponse)
                    {
                        syncItem.Message = $"{syncResponse["message"]}";

                        // A missing or non-integer severity falls back to 0, so "3" gives 3 and
                        // "high" gives 0. resultCode is only assigned when present, otherwise it
                        // keeps the EventSyncItem default.
                        syncItem.Severity = int.TryParse(syncResponse["severity"]?.ToString(), out int severity) ? severity : 0;

                        if (syncResponse["resultCode"] != null)
                            syncItem.ResultCode = int.TryParse(syncResponse["resultCode"]?.ToString(), out int resultCode) ? resultCode : 0;
                    }
                    
                    // The dynamic value is converted to bool here; if that conversion fails at
                    // runtime, the catch below turns it into a false result.
                    return isValidResponse;
                }
                else
                {
                    this.FormatSendRestRequestFailed(restResponse, EndPoint);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are recorded in _errorMsg and ErrorCode rather than rethrown, so the
                // caller only sees false.
                _errorMsg = ex.Message;
                this.ErrorCode = AuthServerApiRestError;
            }
            return false;
        }

        public async Task<(bool isValid, string message)> SendRestJsonAsync(string jsonRequest, string endPoint)
        {
            try
            {
                // Each call builds and disposes its own handler and client, so ProxyAddress and
                // the credentials are read fresh on every request.
                using (HttpClientHandler handler = this.CreateHttpClientHandler())
                using (HttpClient client = new HttpClient(handler))
                {
                    // When the 30-second limit expires, HttpClient raises TaskCanceledException,
                    // which is handled below.
                    client.Timeout = TimeSpan.FromSeconds(30);

                    StringContent httpContent = new StringContent(jsonRequest, Encoding.UTF8, "application/json");

                    if (_useHttpHeader)
                    {
                        this.SetBasicHttpAuthorizationHeader(client);
                    }

                    WriteTraceFile("", "AuthServerRestApi - Sending POST request to: {0}", endPoint);
                    WriteTraceFile("", "AuthServerRestApi - Request content length: {0}", jsonRequest?.Length ?? 0);

                    HttpResponseMessage httpResponse = await client.PostAsync(endPoint, httpContent);
                    // The body is read before the status check so that error replies are also
                    // traced in full.
                    string restResponse = await httpResponse.Content.ReadAsStringAsync();

                    WriteTraceFile("", "AuthServerRestApi - Response status: {0}", httpResponse.StatusCode);
                    WriteTraceFile("", "AuthServerRestApi - Response content: {0}", restResponse);

                    string contentType = httpResponse.Content.Headers.ContentType?.MediaType;
                    // A missing Content-Type is accepted; only a declared non-JSON type is
                    // rejected, for example text/html from a wrong URL. Because this check runs
                    // before the status check, an HTML error page yields "Bad request" instead of
                    // the HTTP error text.
                    if (!string.IsNullOrEmpty(contentType) && !contentType.Contains("json"))
                    {
                        WriteTraceFile("", "Invalid Content-Type:{0}. Verify endpoint:{1} is valid", contentType, endPoint);
                        return (false, "Bad request. See log.");
                    }

                    if (!httpResponse.IsSuccessStatusCode)
                    {
                        WriteTraceFile("", "HTTP Error: {0} - {1}", httpResponse.StatusCode, httpResponse.ReasonPhrase);
                        return (false, $"HTTP Error: {httpResponse.StatusCode} - {httpResponse.ReasonPhrase}");
                    }

                    // On success the message is the raw response body, left for the caller to
                    // parse.
                    return (true, restResponse);
                }
            }
            catch (HttpRequestException ex)
            {
                WriteTraceFile("", "HttpRequestException: {0}", ex.Message);
                // No exception escapes this method; every failure becomes (false, text), so
                // callers only need to check the flag.
                return (false, $"Network error: {ex.Message}");
            }
            catch (TaskCanceledException ex)
            {
                WriteTraceFile("", "Request timeout: {0}", ex.Message);
                return (false, "Request timeout. Please check network connectivity.");
            }
            catch (Exception ex)
            {
                WriteTraceFile("", "Unexpected error: {0}", ex.Message);
                return (false, ex.Message);
            }
        }


        /// <summary>
        /// The caller owns and must dispose the returned handler. A proxy failure is rethrown as
        /// InvalidOperationException, which SendRestJsonAsync's general catch turns into (false,
        /// message).
        /// </summary>
        private HttpClientHandler CreateHttpClientHandler()
        {
            HttpClientHandler handler = new HttpClientHandler();

            if (!String.IsNullOrEmpty(ProxyAddress))
            {
                WriteTraceFile("proxy", "AuthServerRestApi - Setting Proxy {0}", ProxyAddress);
                try
                {
                    // The WebProxy string constructor throws for a malformed address, which lands
                    // in the catch below.
                    handler.Proxy = new WebProxy(ProxyAddress);
                    handler.UseProxy = true;
                }
                catch (Exception ex)
                {
                    WriteTraceFile("proxy", "AuthServerRestApi - Setting Proxy:{0} FAILED. Error={1}", 
                        ProxyAddress, ex.Message);
                    throw new InvalidOperationException($"Failed to configure proxy: {ex.Message}", ex);
                }
            }

            return handler;
        }

        /// <summary>
        /// A blank LoginName is only logged and the header is still sent; an empty name with key
        /// "k" encodes ":k".
        /// </summary>
        private void SetBasicHttpAuthorizationHeader(HttpClient client)
        {
            WriteTraceFile("", "[AuthServerRestApi] Setting Basic Auth Headers");
            
            if (string.IsNullOrEmpty(LoginName))
            {
                WriteTraceFile("", "[AuthServerRestApi] Basic Auth Header has some blank credentials");
            }
            
            // Basic scheme: base64 of "name:key", encoded from UTF-8.
            string svcCredentials = Convert.ToBase64String(
                Encoding.UTF8.GetBytes(LoginName + ":" + LoginKey));
            
            // Setting it on DefaultRequestHeaders covers the single POST this short-lived client
            // sends.
            client.DefaultRequestHeaders.Authorization = 
                new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", svcCredentials);
        }

        /// <summary>
        /// Legacy WebClient implementation - kept for backward compatibility.
        /// New code should use SendRestJsonAsync instead.
        /// </summary>
        [Obsolete("Use SendRestJsonAsync with HttpClient instead. This method is provided for backward compatibility.")]
        public async Task<(bool isValid, string message)> SendRestJsonAsyncLegacy(string jsonRequest, string endPoint)
        {
            // Unlike SendRestJsonAsync, a proxy failure here returns a fixed message instead of
            // throwing, and there is no explicit status check because WebClient throws
            // WebException for error statuses, which the catch returns as text.
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    
                    if (this._useHttpHeader)
                    {
                        this.SetBasicHttpAuthorizationHeaderLegacy(client);
                    }

                    // Set proxy if configured
                    if (!String.IsNullOrEmpty(ProxyAddress))
                    {
                        WriteTraceFile("proxy", "AuthServerRestApi - Setting Proxy {0}", ProxyAddress);
                        try
                        {
                            client.Proxy = new WebProxy(ProxyAddress);
                        }
                        catch (Exception ex)
                        {
                            WriteTraceFile("proxy", "AuthServerRestApi - Setting Proxy:{0} FAILED. Error={1}", 
                                ProxyAddress, ex.Message);
                            return (false, "Communications failure. See log.");
                        }
                    }

                    // The JSON is encoded as UTF-8 bytes, and the reply is decoded the same way
                    // below.
                    byte[] responseData = await client.UploadDataTaskAsync(endPoint, "POST", 
                        Encoding.UTF8.GetBytes(jsonRequest));
                    
                    string restResponse = Encoding.UTF8.GetString(responseData);

                    string contentType = client.ResponseHeaders[HttpRequestHeader.ContentType];
                    // ResponseHeaders is only populated after the upload completes; a missing
                    // header is null and passes the check.
                    if (contentType != null && !contentType.Contains("json"))
                    {
                        WriteTraceFile("", "Invalid Content-Type:{0}. Verify endpoint:{1} is valid", contentType, endPoint);
                        return (false, "Bad request. See log.");
                    }

                    return (true, restResponse);
                }
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Blocks on the async sender and unpacks its tuple into the out parameter.
        /// SendRestJsonAsync catches its own errors, so this catch covers anything raised outside
        /// it.
        /// </summary>
        public bool SendRestJson(string inJson, out string response, string endPoint)
        {
            try
            {
                var task = this.SendRestJsonAsync(inJson, endPoint);
                task.Wait();
                (bool isValid, string message) = task.Result;
                response = message;
                return isValid;
            }
            catch (Exception ex)
            {
                WriteTraceFile("", "SendRestJson error: {0}", ex.Message);
                response = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Legacy HttpWebRequest implementation - kept for backward compatibility.
        /// New code should use SendRestJson which uses HttpClient.
        /// </summary>
        [Obsolete("Use SendRestJson (async-based) or SendRestJsonHttpWebRequest for the original implementation")]
        public bool SendRestJsonHttpWebRequest(string inJson, out string response, string endPoint)
        {
            try
            {
                // GetResponse below throws WebException for error statuses, so those failures
                // return the exception message through the outer catch.
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(endPoint);
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Method = "POST";

                WriteTraceFile("proxy", "AuthServerRestApi - _useHttpHeader {0}", this._useHttpHeader);

                if (this._useHttpHeader)
                {
                    this.SetBasicHttpAuthorizationHeaderLegacy(httpWebRequest);
                }

                if (!String.IsNullOrEmpty(ProxyAddress))
                {
                    WriteTraceFile("proxy", "AuthServerRestApi - Setting Proxy {0}", ProxyAddress);
                    try
                    {
                        httpWebRequest.Proxy = new WebProxy(ProxyAddress);
                    }
                    catch (Exception ex)
                    {
                        response = "Communications failure. See log.";
                        WriteTraceFile("proxy", "AuthServerRestApi - Setting Proxy:{0} FAILED. Error={1}",
                                       ProxyAddress, ex.Message);
                        return false;
                    }
                }

                // Disposing the writer closes the request stream, and that has to happen before
                // GetResponse is called.
                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(inJson);
                    streamWriter.Flush();
                    streamWriter.Close();
                }
                using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    // Here the content type is checked directly, so a response without one throws
                    // and ends in the catch.
                    if (!httpResponse.ContentType.Contains("json"))
                    {
                        response = "Bad request. See log.";
                        WriteTraceFile("", "Invalid Content-Type:{0}. Verify endpoint:{1} is valid", 
                            httpResponse.ContentType, endPoint);
                        return false;
                    }

                    using (var getResponsestream = httpResponse.GetResponseStream())
                    {
                        if (getResponsestream != null)
                        {
                            using (var streamReader = new StreamReader(getResponsestream))
                            {
                                response = streamReader.ReadToEnd();
                            }
                        }
                        else
                        {
                            // A null stream still returns true, with this literal text as the
                            // response.
                            response = "httpResponse.GetResponseStream() == null ";
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                response = ex.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the same UTF-8 "name:key" Base64 encoding as SetBasicHttpAuthorizationHeader, but
        /// writes "Basic " plus the value straight into the WebClient headers.
        /// </summary>
        private void SetBasicHttpAuthorizationHeaderLegacy(System.Net.WebClient client)
        {
            WriteTraceFile("", "[AuthServerRestApi] Setting Basic Auth Headers (Legacy WebClient)");

            if(string.IsNullOrEmpty(LoginName))
            {
                WriteTraceFile("", "[AuthServerRestApi] Basic Auth Header has some blank credentials");
            }

            string svcCredentials = Convert.ToBase64String(
                Encoding.UTF8.GetBytes(LoginName + ":" + LoginKey));
            
            client.Headers[HttpRequestHeader.Authorization] = "Basic " + svcCredentials;
        }
    }
}
