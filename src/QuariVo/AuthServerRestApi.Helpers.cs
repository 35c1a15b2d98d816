/*
 * Helpers shared by the REST client: they read the status fields of a JSON reply into ErrorCode
 * and _errorMsg, write per-user trace lines, record a failed connection, turn an endpoint setting
 * into a full URL, and pin the TLS version. GetReponseCode and FormatSendRestRequestFailed both
 * write the same error state that callers read afterwards.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Diagnostics;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Security;
using SoltaVex.Logger;
using System.Net.Http;
using System.Net.Http.Headers;

namespace QuariVo
{
    public partial class AuthServerRestApi
    {
        /// <summary>
        /// Returns true only when errorCode's text is exactly "0". For
        /// {"errorCode":5,"errorMessage":"x"} it returns false with ErrorCode 5 and message "x". A
        /// missing errorCode leaves ErrorCode at -1.
        /// </summary>
        protected Boolean GetReponseCode(dynamic jsonIn, string username)
        {
            // The reset runs on every call, so a result never carries the error of an earlier
            // call.
            Boolean retValue = false;
            ErrorCode = -1;
            _errorMsg = string.Empty;

            // The raw reply is traced before any parsing, so replies that later throw are still
            // logged.
            WriteTraceFile(username, "[AuthServerRestApi] Response: {0}", jsonIn.ToString());

            try
            {
                if (jsonIn["errorCode"] != null)
                {
                    retValue = jsonIn["errorCode"].ToString().Equals("0");
                    ErrorCode = (int)jsonIn["errorCode"];
                    if (ErrorCode != 0) // has an error condition
                    {
                        if (jsonIn["errorMessage"] != null)
                        {
                            _errorMsg = jsonIn["errorMessage"].ToString();
                            ErrorCode = (int)jsonIn["errorCode"];
                        }
                        else
                        {
                            _errorMsg = "jsonIn[\"errorMessage\"] == null";
                        }
                    }
                }
                else
                {
                    _errorMsg = "jsonIn[\"errorCode\"] == null";
                }
            }
            catch (Exception ex)
            {
                // A cast or lookup that throws ends up here, and ErrorCode keeps whatever value it
                // had reached.
                _errorMsg = ex.Message;
            }

            return retValue;
        }

        public void WriteTraceFile(string username, string message, params object[] args)
        {
            // When tracing is off, nothing is formatted or written.
            if (log.TraceOn)
            {
                // The username is prefixed with "|" and the args are passed on unchanged for the
                // logger to format.
                string tmpun = string.Format("{0}|{1}", username, message);
                log.Trace("api", tmpun, args);
            }
        }

        private void FormatSendRestRequestFailed(string message, string endpoint)
        {
            _errorMsg = "Error connecting to endpoint:"+endpoint+". Are you sure you specified the correct endpoint and it can be reached. Error:" + message;
            // 9998 marks a failure to reach the endpoint, as opposed to a code the server
            // returned.
            ErrorCode = 9998;
        }

        private static string GetServerRestEndpoint(string endpointRoot)
        {
            string endpointPath = endpointRoot;
            if (endpointRoot.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
            {
                return endpointRoot;
            }
            else if (endpointRoot.Equals("sandbox", StringComparison.OrdinalIgnoreCase))
            {
                endpointPath = "https://mfa-sandbox.authservice.example/AuthServer/REST/OATH/OATHServer.aspx";
            }
            else if (endpointRoot.Equals("prod", StringComparison.OrdinalIgnoreCase)  || endpointRoot.Equals("production", StringComparison.OrdinalIgnoreCase) )
            {
                endpointPath = "https://cloud2.authservice.example/AuthServer/REST/OATH/OATHServer.aspx";
            }
            else if (endpointRoot.Equals("legacy", StringComparison.OrdinalIgnoreCase))
            {
                endpointPath = "https://cloud.authservice.example/AuthServer/REST/OATH/OATHServer.aspx";
            }
            else if (endpointRoot.Equals("v1", StringComparison.OrdinalIgnoreCase))
            {
                endpointPath = "https://api.authservice.example/api/mfa/v1";
            }
            else if (endpointRoot.EndsWith("/")) {
                if (endpointRoot.Contains("/api/mfa/")) {
                    // Roots that look like the newer API have only their trailing slash removed,
                    // not the page path added.
                    endpointPath = endpointRoot.TrimEnd('/');
                } else {
                    endpointPath += "AuthServer/REST/OATH/OATHServer.aspx";
                }
            }
            else if(endpointRoot.EndsWith("/api/mfa/v1", StringComparison.OrdinalIgnoreCase)) {
                endpointPath = endpointRoot;
            }

            return endpointPath;
        }

        private void SetTls()
        {
            // ref https://docs.microsoft.com/en-us/dotnet/framework/network-programming/tls
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }
    }
}
