using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuariVo
{
    /// <summary>
    /// API used to invoke AuthServer application implemented as a Restful API.
    /// </summary>
	public partial class AuthServerRestApi
	{
        ///<summary>
        ///<para> AuthSERVER SendOtp request. </para>
        ///</summary>
        ///<returns> .true. if the request succeeds; Otherwise false. </returns>
        ///<remarks>
        /// <para>
        /// This API sends a One Time Password (OTP) to a user identified by a username, using the requested delivery method.
        /// </para>
        ///</remarks>
        public bool SendOtp(string username, Constants.SendOtpDeliveryMethods deliveryMethod, bool allowNoTokens = false)
        {
            try
            {
                var sendOtpRequest = new
                {
                    type = "send_oath_otp",
                    spAccountLoginName = _useHttpHeader ? null : LoginName,
                    spAccountLoginKey = _useHttpHeader ? null : LoginKey,
                    username,
                    allow_no_tokens = allowNoTokens,
                    deliveryMethod = ((int)deliveryMethod).ToString()
                };

                var jsonString = CreateJsonFromObject(sendOtpRequest);

                WriteTraceFile(username, "[AuthServerRestApi] SendOtp Request: {0}", RedactForTrace(jsonString));

                if (SendRestJson(jsonString, out var errMsg, EndPoint))
                {
                    // On success errMsg holds the response body, not an error text.
                    dynamic responseJson = ParseDynamicResponse(errMsg);
                    return GetReponseCode(responseJson, username);
                }

                // A transport failure falls through to return false with the error recorded; only
                // exceptions set AuthServerApiRestError.
                FormatSendRestRequestFailed(errMsg, EndPoint);
            }
            catch (Exception e)
            {
                // Any exception, including a response that cannot be parsed, becomes a plain false
                // with its message kept for the caller.
                _errorMsg = e.Message;
                this.ErrorCode = AuthServerApiRestError;
            }
            return false;
        }

        /// <summary>
        /// <para> AuthSERVER send_password_recovery API. </para>
        /// </summary>
        /// <returns> .true. if succeeds; Otherwise false; </returns>
        /// <remarks>
        /// <para>
        /// This API sends a password recovery email.
        /// </para>
        /// </remarks>
        public bool SendRecoveryEmail(string email, string fromEmailAddress, string fromEmailName, string emailSubject, string emailBody, string resetPasswordUrl, bool html)
        {
            try
            {
                var recoveryRequest = new
                {
                    type = "send_password_recovery",
                    spAccountLoginName = _useHttpHeader ? null : LoginName,
                    spAccountLoginKey = _useHttpHeader ? null : LoginKey,
                    email,
                    from = fromEmailName,
                    from_address = fromEmailAddress,
                    emailSubject,
                    emailBody,
                    resetPasswordUrl,
                    html = html ? "1" : "0"
                };

                var jsonString = CreateJsonFromObject(recoveryRequest);

                // No username is involved here, so the trace entry carries an empty identifier.
                WriteTraceFile(string.Empty, "[AuthServerRestApi] SendRecoveryEmail Request: {0}", RedactForTrace(jsonString));

                if (SendRestJson(jsonString, out var errMsg, EndPoint))
                {
                    dynamic responseJson = ParseDynamicResponse(errMsg);
                    return GetReponseCode(responseJson, "send_password_recovery");
                }

                FormatSendRestRequestFailed(errMsg, EndPoint);
            }
            catch (Exception e)
            {
                _errorMsg = e.Message;
                this.ErrorCode = AuthServerApiRestError;
            }
            return false;
        }


        /// <summary>
        /// <para> AuthSERVER Get System Time API. </para>
        /// </summary>
        /// <returns> .true. if get AuthSERVER system time succeeds; Otherwise false; </returns>
        /// <remarks>
        /// <para> This API gets the AuthSERVER system time of the AuthSERVER. </para>
        /// </remarks>
        public bool GetSystemTime(out long systemTime)
        {
            // -1 means no time was read; it stays -1 on any failure, and also on success when the
            // response has no systemTime field.
            systemTime = -1;
            try
            {
                var sendOtpRequest = new
                {
                    type = "get_system_time",
                    spAccountLoginName = _useHttpHeader ? null : LoginName,
                    spAccountLoginKey = _useHttpHeader ? null : LoginKey
                };

                var jsonString = CreateJsonFromObject(sendOtpRequest);

                WriteTraceFile("get_system_time", "[AuthServerRestApi] GetSystemTime Request: {0}", RedactForTrace(jsonString));

                if (SendRestJson(jsonString, out var errMsg, EndPoint))
                {
                    dynamic responseJson = ParseDynamicResponse(errMsg);
                    var result = GetReponseCode(responseJson, "get_system_time");
                    if (result && responseJson["systemTime"] != null)
                    {
                        // The explicit cast to long throws if the value is not numeric, and the
                        // catch below then turns the call into false.
                        systemTime = (long)responseJson["systemTime"];
                    }
                    return result;
                }

                FormatSendRestRequestFailed(errMsg, EndPoint);
            }
            catch (Exception e)
            {
                _errorMsg = e.Message;
                this.ErrorCode = AuthServerApiRestError;
            }
            return false;
        }

        ///<summary>
        ///<para> AuthSERVER create_session_token API. </para>
        ///</summary>
        ///<returns> .true. if a session token was created; Otherwise false. </returns>
        ///<remarks>
        ///<para>
        /// This API authenticates a user by username and password and creates a session token valid for the given number of minutes.
        /// </para>
        ///</remarks>
        public bool CreateMobileSessionToken(string username, string password, int tokenDurationMins, out string sessionToken, out string errorCode, out string errorMessage)
        {
            // All out values start empty so a caller can read them on every path. errorCode and
            // errorMessage are never filled here; failure details are only in _errorMsg and
            // ErrorCode.
            sessionToken = string.Empty;
            errorCode = string.Empty;
            errorMessage = string.Empty;

            try
            {
                var getFidoAppInfoRequest = new
                {
                    type = "create_session_token",
                    spAccountLoginName = _useHttpHeader ? null : LoginName,
                    spAccountLoginKey = _useHttpHeader ? null : LoginKey,
                    username,
                    pw = password,
                    sessionTokenDurationMinutes = tokenDurationMins
                };

                var jsonString = CreateJsonFromObject(getFidoAppInfoRequest);

                // The password is in this request, so it must pass through RedactForTrace before
                // it is traced.
                WriteTraceFile(username, "[AuthServerRestApi] CreateMobileSessionToken Request: {0}", RedactForTrace(jsonString));

                if (SendRestJson(jsonString, out var errMsg, EndPoint))
                {
                    dynamic responseJson = ParseDynamicResponse(errMsg);
                    var result = GetReponseCode(responseJson, username);
                    // A success response without a sessionToken still returns true, with an empty
                    // token.
                    if(result && responseJson["sessionToken"] != null)
                    {
                        sessionToken = responseJson["sessionToken"].ToString();
                    }
                    return result;
                }

                FormatSendRestRequestFailed(errMsg, EndPoint);
            }
            catch (Exception e)
            {
                _errorMsg = e.Message;
                this.ErrorCode = AuthServerApiRestError;
            }
            return false;
        }

        /// <summary>
        /// Masks the API key and password in a request before it is written to the trace file.
        /// </summary>
        private static string RedactForTrace(string json)
        {
            try
            {
                var request = JObject.Parse(json);
                // Only the API key and password are masked; the username, email addresses and
                // email body still reach the trace in clear text.
                foreach (var key in new[] { "spAccountLoginKey", "pw" })
                {
                    // A key sent as JSON null (the header-auth case) is left as null, so the trace
                    // still shows it was absent and not masked.
                    if (request[key] != null && request[key].Type != JTokenType.Null)
                    {
                        request[key] = "***";
                    }
                }
                return request.ToString(Formatting.None);
            }
            catch (Exception)
            {
                // An unparsable request traces as an empty string, never as the raw text, so a
                // malformed body cannot leak the key or password.
                return string.Empty;
            }
        }
    }
}
