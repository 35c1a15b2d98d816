/*
 * Sends three session-token requests to the auth REST server: a validity check, an expiry, and an
 * account lookup. Each builds an anonymous request object tagged with a type string and serializes
 * it with CreateJsonFromObject. It traces the JSON after RedactLoginKey, posts it to EndPoint with
 * SendRestJson, and judges the parsed dynamic response through GetReponseCode. Every failure path
 * ends in false or null, and only a thrown exception records _errorMsg and ErrorCode.
 */
using System;
using Newtonsoft.Json;

namespace QuariVo
{
    public partial class AuthServerRestApi
    {
        public bool CheckMobileSessionToken(string sessionToken)
        {
            try
            {
                var theRequest = new
                {
                    type = "is_session_token_valid",
                    spAccountLoginName = _useHttpHeader ? null : LoginName,
                    spAccountLoginKey = _useHttpHeader ? null : LoginKey,
                    sessionToken
                };
                var restJson = CreateJsonFromObject(theRequest);
                WriteTraceFile("is_session_token_valid", "[AuthServerRestApi] CheckMobileSessionToken Request: {0}", RedactLoginKey(restJson));
                string responseString;
                if (SendRestJson(restJson, out responseString, EndPoint))
                {
                    dynamic loginResults = ParseDynamicResponse(responseString);
                    // Validity is decided by the response-code check alone, and no other field of
                    // the response is read.
                    return GetReponseCode(loginResults, "is_session_token_valid");
                }
                // After a failed send, control falls through to the final return false.
                FormatSendRestRequestFailed(responseString, EndPoint);
            }
            catch (Exception ex)
            {
                // Exceptions are caught, not rethrown, so the stored message and ErrorCode are the
                // only trace of which step failed.
                _errorMsg = ex.Message;
                ErrorCode = AuthServerApiRestError;
            }
            return false;
        }

        public bool DeleteSessionToken(string sessionToken)
        {
            try
            {
                var theRequest = new
                {
                    type = "expire_session_token",
                    spAccountLoginName = _useHttpHeader ? null : LoginName,
                    spAccountLoginKey = _useHttpHeader ? null : LoginKey,
                    sessionToken,
                    returnResponse = true
                };
                var restJson = CreateJsonFromObject(theRequest);
                WriteTraceFile(string.Empty, "[AuthServerRestApi] DeleteSessionToken Request: {0}", RedactLoginKey(restJson));
                string responseString;
                if (SendRestJson(restJson, out responseString, EndPoint))
                {
                    dynamic loginResults = ParseDynamicResponse(responseString);
                    // Unlike CheckMobileSessionToken, this passes string.Empty as the second
                    // argument to GetReponseCode.
                    return GetReponseCode(loginResults, string.Empty);
                }
                FormatSendRestRequestFailed(responseString, EndPoint);
            }
            catch (Exception ex)
            {
                _errorMsg = ex.Message;
                ErrorCode = AuthServerApiRestError;
            }
            return false;
        }

        public Partner FindAccountByMobileSessionToken(string sessionToken)
        {
            try
            {
                var theRequest = new
                {
                    type = "find_account_by_mobile_session_token",
                    spAccountLoginName = _useHttpHeader ? null : LoginName,
                    spAccountLoginKey = _useHttpHeader ? null : LoginKey,
                    sessionToken
                };
                var restJson = CreateJsonFromObject(theRequest);
                WriteTraceFile(string.Empty, "[AuthServerRestApi] FindAccountByMobileSessionToken Request: {0}", RedactLoginKey(restJson));
                string responseString;
                if (SendRestJson(restJson, out responseString, EndPoint))
                {
                    dynamic findAccountResults = ParseDynamicResponse(responseString);
                    // A Partner is built only when the response code passes; a rejected response
                    // falls through to return null without setting _errorMsg.
                    if (GetReponseCode(findAccountResults, string.Empty))
                    {
                        int partnerId;
                        return new Partner
                        {
                            PartnerId = int.TryParse(findAccountResults["partnerId"]?.ToString(), out partnerId) ? partnerId : 0,
                            Username = findAccountResults["username"]?.ToString() ?? ""
                        };
                    }
                }
                else
                {
                    FormatSendRestRequestFailed(responseString, EndPoint);
                }
            }
            catch (Exception ex)
            {
                _errorMsg = ex.Message;
                ErrorCode = AuthServerApiRestError;
            }
            // Null covers a failed send, a rejected response and a caught exception alike.
            return null;
        }
    }
}
