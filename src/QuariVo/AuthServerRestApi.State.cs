/*
 * Sends JSON requests to an auth server REST endpoint to add a U2F token, add a U2F user, or
 * change a password during recovery, and holds the connection state these calls share. Each
 * request method builds an anonymous object, serializes it with CreateJsonFromObject, traces a
 * masked copy, posts it to EndPoint through SendRestJson, and passes the parsed reply to
 * GetReponseCode for the result. Errors are not thrown to the caller: exceptions end up in
 * ErrorMsg and ErrorCode, and the method returns false. Account credentials go in the body unless
 * header authentication is on.
 */
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SoltaVex.Logger;
using System;

using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;

namespace QuariVo
{
    public partial class AuthServerRestApi
    {
        /// <summary>
        /// deviceType and the numeric value of otpType are sent as strings, while emailAddress and
        /// sms_number are fixed values. The method returns true only when GetReponseCode accepts
        /// the parsed reply.
        /// </summary>
        public bool AddU2FToken(string username, short deviceType, Constants.NotificationTransport notification, Constants.OTPTypes otpType, string tokenName=null)
        {
            try
            {
                // When header authentication is on, spAccountLoginName and spAccountLoginKey are null, so they stay
                // out of the body only if JsonSettings.Default drops null values. An empty
                // tokenName is sent as null in the same way.
                var request = new { type = "add_u2f_device", spAccountLoginName = _useHttpHeader ? null : LoginName, spAccountLoginKey = _useHttpHeader ? null : LoginKey, username = username, deviceType = deviceType.ToString(), otpType = ((int)otpType).ToString(), emailAddress = "enabled", sms_number = "0", tokenName = (!string.IsNullOrEmpty(tokenName))?tokenName:null, notification = notification.ToString() };
                string jsonStr = CreateJsonFromObject(request);
                // The trace gets a masked copy, but jsonStr itself is sent unchanged.
                WriteTraceFile(username, "[AuthServerRestApi] AddU2FToken Request: {0}", MaskSecrets(jsonStr));
                // When the send fails, the response text goes to FormatSendRestRequestFailed and
                // execution falls through to return false.
                if (SendRestJson(jsonStr, out string response, EndPoint))
                {
                    dynamic resultDynObj = ParseDynamicResponse(response);
                    return GetReponseCode(resultDynObj, username);
                }
                else
                {
                    FormatSendRestRequestFailed(response, EndPoint);
                }
            }
            catch (Exception e)
            {
                // Also catches the InvalidOperationException from ParseDynamicResponse and any
                // parse error from MaskSecrets, so a malformed reply still ends as false with
                // ErrorCode set.
                _errorMsg = e.Message;
                ErrorCode = AuthServerApiRestError;
            }
            return false;
        }  // add_u2f_device

        public bool AddU2FUser(string username, string password, string firstName, string lastName, string email, string mobile, Constants.NotificationTransport notification)
        {
            try
            {
                // The password is sent as "pw", which MaskSecrets hides in the trace but not in
                // the request.
                var request = new { type = "add_u2f_user", spAccountLoginName = _useHttpHeader ? null : LoginName, spAccountLoginKey = _useHttpHeader ? null : LoginKey, username = username, firstName = firstName, lastName = lastName, mobile = mobile, email = email, pw = password, notification = notification.ToString() };
                string jsonStr = CreateJsonFromObject(request);
                WriteTraceFile(username, "[AuthServerRestApi] AddU2FUser Request: {0}", MaskSecrets(jsonStr));
                if (SendRestJson(jsonStr, out string response, EndPoint))
                {
                    dynamic resultDynObj = ParseDynamicResponse(response);
                    return GetReponseCode(resultDynObj, username);
                }
                else
                {
                    FormatSendRestRequestFailed(response, EndPoint);

                }
            }
            catch (Exception e)
            {
                _errorMsg = e.Message;
                ErrorCode = AuthServerApiRestError;
            }
            return false;
        }  // AddU2FUser

        public bool PasswordRecoveryChangePassword(string rid, string mid, string newPassword, string fromEmailAddress, string fromEmailName, string emailSubject, string emailBody, bool html)
        {
            try
            {
                // html is sent as the string "1" or "0", not as a JSON boolean.
                var request = new { type = "password_recovery_change_password", spAccountLoginName = _useHttpHeader ? null : LoginName, spAccountLoginKey = _useHttpHeader ? null : LoginKey, rid = rid, mid = mid, pw = newPassword, fromEmailName = fromEmailName, fromEmailAddress = fromEmailAddress, emailSubject = emailSubject, emailBody = emailBody, html = html?"1":"0"};
                string jsonStr = CreateJsonFromObject(request);
                // There is no username in this request, so the request type string serves as the
                // label for tracing and for GetReponseCode.
                WriteTraceFile("password_recovery_change_password", "[AuthServerRestApi] PasswordRecoveryChangePassword Request: {0}", MaskSecrets(jsonStr));
                if (SendRestJson(jsonStr, out string response, EndPoint))
                {
                    dynamic resultDynObj = ParseDynamicResponse(response);
                    return GetReponseCode(resultDynObj, "password_recovery_change_password");
                }
                else
                {
                    FormatSendRestRequestFailed(response, EndPoint);
                }
            }
            catch (Exception e)
            {
                _errorMsg = e.Message;
                ErrorCode = AuthServerApiRestError;
            }
            return false;
        }  // Change Password

        private string _endPoint = string.Empty;
        public string EndPoint
        {
            set
            {
                // Stores the value returned by GetServerRestEndpoint, so reading EndPoint can give
                // something different from what was assigned.
                _endPoint = GetServerRestEndpoint(value);
            }
            get
            {
                return _endPoint;
            }
        }

        /// <summary>
        /// In this file it is set only in the catch blocks, and a later successful call does not
        /// reset it.
        /// </summary>
        public int ErrorCode { get; private set; }

        private string _errorMsg = string.Empty;
        public string ErrorMsg
        {
            get
            {
                return _errorMsg;
            }
        }

        private string _loginKey = string.Empty;

        public string LoginKey
        {
            get
            {
                return _loginKey;
            }
            set
            {
                _loginKey = value;
            }
        }

        private string _loginName = string.Empty;

        public string LoginName
        {
            get
            {
                return _loginName;
            }
            set
            {
                _loginName = value;
            }
        }

        public string ProxyAddress { get; set; } = string.Empty;

        /// <summary>
        /// Trace lines use a month-first timestamp with milliseconds.
        /// </summary>
        private readonly SPLog log = new SPLog() {MessageTimestampFormat = "MM/dd/yyyy HH:mm:ss.fff"};
        public bool TracingOn { set { log.TraceOn = value; } get { return log.TraceOn; } }

        /// <summary>
        /// Write-only. Each request reads _useHttpHeader when it builds its body, so a change
        /// affects only later calls.
        /// </summary>
        public bool UseHttpAuthHeader { set { _useHttpHeader = value; } }

        /// <summary>
        /// EndPoint stays empty here and must be set before any request is sent.
        /// </summary>
        public AuthServerRestApi()
        {
            log.TraceOn = false;
            SetTls();
        }

        public AuthServerRestApi(String serverEndPoint, bool useHttpHeader = false)
        {
            log.TraceOn = false;
            EndPoint = serverEndPoint;
            _useHttpHeader = useHttpHeader;
            SetTls();
        }

        /// <summary>
        /// Credentials are stored as given. They are left out of request bodies only when
        /// useHttpHeader is true.
        /// </summary>
        public AuthServerRestApi(String accountLoginName, String accountLoginKey, String serverEndPoint, bool useHttpHeader = false)
        {
            log.TraceOn = false;
            LoginName = accountLoginName;
            LoginKey = accountLoginKey;
            EndPoint = serverEndPoint;
            _useHttpHeader = useHttpHeader;
            SetTls();
        }

        /// <summary>
        /// Conver Request Object to JSON String
        /// </summary>
        /// <returns>JSON notation as a string</returns>
        public string CreateJsonFromObject(object requestObject)
        {
            // Uses the same JsonSettings.Default as ParseDynamicResponse, so outgoing and incoming
            // JSON share one serializer configuration.
            string jsonPayload = JsonConvert.SerializeObject(requestObject, JsonSettings.Default);
            return jsonPayload;
        } // CreateJsonFromObject

        /// <summary>
        /// Parse JSON Response into Dynamic Object.
        /// </summary>
        public dynamic ParseDynamicResponse(string jsonResponse)
        {
            try
            {
                // The dynamic result is a Json.NET token, which lets GetReponseCode read reply
                // fields by name at run time.
                return JsonConvert.DeserializeObject<dynamic>(jsonResponse, JsonSettings.Default);
            }
            catch (JsonException ex)
            {
                WriteTraceFile("", "JSON parsing error: {0}", ex.Message);
                // Wraps the JsonException so the original stays available as InnerException, and
                // the caller's general catch records its message.
                throw new InvalidOperationException("Failed to parse JSON response: " + ex.Message, ex);
            }
        } // ParseDynamicResponse

        private static string MaskSecrets(string json)
        {
            // Works on a re-parsed copy, so the JSON that is sent is never masked. Only top-level
            // properties are checked, and names are compared with underscores removed and in lower
            // case, so "sp_account_login_key" and "spAccountLoginKey" both match. Non-string values are left as
            // they are.
            JObject obj = JObject.Parse(json);
            foreach (JProperty prop in obj.Properties())
            {
                string name = prop.Name.Replace("_", "").ToLowerInvariant();
                // Matching values of any length become the same five asterisks, and nested objects
                // are not searched.
                if ((name == "password" || name == "pw" || name == "spaccountloginkey") && prop.Value.Type == JTokenType.String)
                    prop.Value = "*****";
            }
            // Formatting.None keeps the masked JSON on a single line for the trace.
            return obj.ToString(Formatting.None);
        }
    }
}
