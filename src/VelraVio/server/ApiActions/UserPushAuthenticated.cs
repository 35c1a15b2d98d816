/*
 * Answers an API request asking whether a user has approved a push authentication, identified by
 * the authnUserReqId field of the request JSON. Execute resolves the username and rejects requests
 * missing it or the request id. It then opens a database connection, checks the partner's
 * auth-server login for the Authenticate permission, and asks the auth server about that push
 * request. Each outcome becomes either a formatted error or a good response object, and the
 * connection is closed in a finally block once it has been created.
 */
using System;
using Newtonsoft.Json.Linq;
using VelraVio.Fido;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;

namespace VelraVio.server.ApiActions
{
    public class UserPushAuthenticated : ApiAction, IApiAction
    {
        /// <summary>
        /// Matches the request type against the push-authenticated type name, ignoring case.
        /// </summary>
        public bool Applies(string type)
        {
            return type.Equals(server_response.IS_USER_PUSH_AUTHENTICATED, StringComparison.OrdinalIgnoreCase);
        }

        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            // The username is taken from GetUsername using the JSON and the passed value, and an
            // empty result is rejected just below.
            username = GetUsername(json, username);

            object responseData;
            string AuthnUserReqId;
            var ipAddressData = sp.GetIpAddressData();

            var ipAddressDataString = ipAddressData.ToString();

            if (username.IsNullOrEmpty())
            {
                responseData = FormatError(server_response.IS_USER_PUSH_AUTHENTICATED, "user name is missing in request", AuditResultCode.DiagnosticTrace, trace);

                WriteTraceRequestError(username, server_response.IS_USER_PUSH_AUTHENTICATED + ": Bad Request - No Username/psn", ipAddressDataString, partner);

                return responseData;
            }

            // A request without authnUserReqId returns an error before any connection is made.
            if (json["authnUserReqId"] != null)
            {
                AuthnUserReqId = json["authnUserReqId"].ToString();
            }
            else
            {
                responseData = FormatError(server_response.IS_USER_PUSH_AUTHENTICATED, "authnUserReqId name is missing in request", AuditResultCode.DiagnosticTrace, trace);

                WriteTraceRequestError(username, server_response.IS_USER_PUSH_AUTHENTICATED + ": Bad Request - No Username/psn", ipAddressDataString, partner);

                return responseData;
            }

            try
            {
                string requestJsonString = json.ToString();

                WriteTraceRequestJson(username, requestJsonString, ipAddressDataString, partner);

                // The connection is created outside the inner try, so its finally can close it
                // even when Connect, authorization or the push check throws.
                var connection = new Connection();
                try
                {
                    if (connection.Connect(false))
                    {
                        connection.OpenConnection();

                        //Verify credentials
                        var authServerApi = new AuthServerApi
                        {
                            ApiRequestData = FormatJson(requestJsonString),
                            IpAddressData = ipAddressData
                        };

                        // A null result means the partner's credentials or permission failed, and
                        // authServerApi's ErrorMsg and ErrorCode then carry the reason.
                        var validatedPartner = authServerApi.IsApiRequestAuthorized(connection,
                            partner.AuthServerLoginName,
                            partner.AuthServerLoginPassword,
                            ApiPermissionsEnum.Authenticate,
                            AuditAction.OTPValidation);

                        if (validatedPartner == null)
                        {
                            WriteTraceRequestError(username, $"{server_response.IS_USER_PUSH_AUTHENTICATED}: Api Error={authServerApi.ErrorMsg} Code={authServerApi.ErrorCode}", ipAddressDataString, partner);

                            responseData = FormatError(server_response.IS_USER_PUSH_AUTHENTICATED, authServerApi.ErrorMsg, AuditResultCode.Find(authServerApi.ErrorCode.Code), trace);

                            // Returning here still runs the finally and closes the connection, but
                            // it skips the response trace at the end, as the early returns above
                            // do.
                            return responseData;
                        }

                        // The supplied username is first mapped through GetRealUserName on the
                        // open connection, and a false result turns the auth server's error
                        // message and code into the error response.
                        responseData = !authServerApi.IsUserPushAuthenticated(connection, validatedPartner, GetRealUserName(connection, username), AuthnUserReqId) ?
                        FormatError(server_response.IS_USER_PUSH_AUTHENTICATED, authServerApi.ErrorMsg, AuditResultCode.Find(authServerApi.ErrorCode.Code), trace) :
                        FormatGoodResponse(server_response.IS_USER_PUSH_AUTHENTICATED);
                    }
                    else
                    {
                        // Connect(false) returning false reports the connection's last error, both
                        // in the trace and in the response.
                        WriteTraceRequestError(username, server_response.IS_USER_PUSH_AUTHENTICATED + ": Error: " + connection.GetLastError(), ipAddressDataString, partner);

                        responseData = FormatError(server_response.IS_USER_PUSH_AUTHENTICATED, connection.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ex)
                {
                    WriteTraceRequestError(username, server_response.IS_USER_PUSH_AUTHENTICATED + ": Error: " + ex.Message, ipAddressDataString, partner);

                    responseData = FormatError(server_response.IS_USER_PUSH_AUTHENTICATED, ex.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    connection.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions raised outside the inner try, such as from serializing or
                // tracing the request, or from CloseConnection in the finally.
                WriteTraceRequestError(username, server_response.IS_USER_PUSH_AUTHENTICATED + ": Error: " + ex.Message, ipAddressDataString, partner);

                responseData = FormatError(server_response.IS_USER_PUSH_AUTHENTICATED, ex.Message, AuditResultCode.DiagnosticTrace, trace);
            }


            // The response object is converted to a JObject only to trace it, and this runs only
            // on paths that fall through the try blocks.
            WriteTraceResponseJson(username, ((JObject)JToken.FromObject(responseData)).ToString(), ipAddressDataString, partner);

            return responseData;
        }
    }
}
