/*
 * Handles the create-session-token API request: it reads the username, password, token type and
 * duration from the request JSON, writes a trace of the request with any password masked, and
 * opens a database connection. It checks the partner's credentials through AuthServerApi before
 * asking it to create a token. It returns either a CreateSessionTokenResponse carrying the token
 * or a FormatError result. The response trace at the end is skipped by the early returns for a
 * missing username and for a failed authorization.
 */
using System;
using Newtonsoft.Json.Linq;
using VelraVio.Fido;
using System.IO;
using SyleLioClassLib;
using SyleLioClassLib.Extensions;
using VelraVio.server.Models;
using SyleLioClassLib.Database;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Models;

namespace VelraVio.server.ApiActions
{
    public class CreateSessionToken : ApiAction, IApiAction
    {
        #region IApiAction Members

        public bool Applies(string type)
        {
            // The request type is matched case-insensitively against the create-session-token
            // constant.
            return type.Equals(server_response.CREATE_SESSION_TOKEN, StringComparison.OrdinalIgnoreCase);
        }

        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            object result;

            username = GetUsername(json, username);

            var ipAddressData = sp.GetIpAddressData();
            var ip = ipAddressData.ToString();
            // A missing username is rejected before any JSON parsing or database work.
            if (username.IsNullOrEmpty())
            {
                result = FormatError(
                      server_response.CREATE_SESSION_TOKEN, "user name is missing in request", AuditResultCode.DiagnosticTrace, trace);

                WriteTraceRequestError(username, server_response.CREATE_SESSION_TOKEN + ": Bad Request - No Username/psn", ip, partner);

                return result;
            }

            string pw = string.Empty;
            if (json["pw"] != null)
            {
                pw = json["pw"].ToString();
            }

            var sessionTokenType = SecureSSOSessionTokenTypeEnum.OneTime;
            if (json["sessionTokenType"] != null)
            {
                int tokenType;
                // If parsing fails, tokenType stays 0, so the enum member with value 0 is used
                // rather than the OneTime default.
                Int32.TryParse(json["sessionTokenType"].ToString(), out tokenType);
                sessionTokenType = (SecureSSOSessionTokenTypeEnum)tokenType;
            }

            // The duration is 30 minutes unless the request supplies sessionTokenDurationMinutes.
            var sessionDurationMinutes = (short)30;

            try
            {
                if (json["sessionTokenDurationMinutes"] != null)
                {
                    // This conversion runs inside the outer try, so any exception it raises
                    // becomes a DiagnosticTrace error result instead of escaping.
                    sessionDurationMinutes = ((string)json["sessionTokenDurationMinutes"].ToString()).ToInt16();
                }

                var jsonString = (string)json.ToString();
                // Only the traced copy has the password masked; the unmasked jsonString is still
                // what is passed to AuthServerApi below.
                var traceJsonString = jsonString;
                if (json["pw"] != null)
                {
                    var traceJson = JObject.Parse(jsonString);
                    traceJson["pw"] = "********";
                    traceJsonString = traceJson.ToString();
                }
                WriteTraceRequestJson(username, traceJsonString, ip, partner);

                var dbConnection = new Connection();

                try
                {
                    if (dbConnection.Connect())
                    {
                        // CloseConnection in the finally block runs on every path out of this try,
                        // including a failed Connect, an exception, or the early return after
                        // authorization fails.
                        dbConnection.OpenConnection();

                        var authServerApi = new AuthServerApi
                        {
                            ApiRequestData = FormatJson(jsonString),
                            IpAddressData = ipAddressData
                        };

                        // A null partner means the request was not authorized; ErrorMsg and
                        // ErrorCode on authServerApi hold the reason, which is traced and mapped
                        // to an audit result code.
                        var authServerPartner = authServerApi.IsApiRequestAuthorized(dbConnection, partner.AuthServerLoginName, partner.AuthServerLoginPassword,
                             ApiPermissionsEnum.Create, AuditAction.CreateSessionToken);

                        if (authServerPartner == null)
                        {
                            WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", server_response.CREATE_SESSION_TOKEN, authServerApi.ErrorMsg, authServerApi.ErrorCode), ip, partner);
                            result = FormatError(server_response.CREATE_SESSION_TOKEN, authServerApi.ErrorMsg, AuditResultCode.Find(authServerApi.ErrorCode.Code), trace);
                            return result;
                        }

                        // The IP string passed here comes from the same ipAddressData used for
                        // tracing.
                        var entity =
                            authServerApi.CreateSessionToken(dbConnection, authServerPartner, username, pw, sessionDurationMinutes,
                                sessionTokenType, authServerApi.IpAddressData.ToString());

                        if (entity == null)
                        {
                            WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", server_response.CREATE_SESSION_TOKEN, authServerApi.ErrorMsg, authServerApi.ErrorCode), ip, partner);
                        }

                        // When no entity is returned, the error is built from the same ErrorMsg
                        // and ErrorCode fields that were just traced.
                        result = entity != null
                            ? new CreateSessionTokenResponse(
                                entity.SSOMobileSessionToken, 
                                   server_response.CREATE_SESSION_TOKEN)
                            : FormatError(
                                server_response.CREATE_SESSION_TOKEN, authServerApi.ErrorMsg, AuditResultCode.Find(authServerApi.ErrorCode.Code), trace);
                    }
                    else
                    {
                        // When Connect fails, its last error text is used for both the trace and
                        // the error result.
                        WriteTraceRequestError(username, server_response.CREATE_SESSION_TOKEN + ": Error: " + dbConnection.GetLastError(), ip, partner);
                        result = FormatError(
                             server_response.CREATE_SESSION_TOKEN, dbConnection.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ex)
                {
                    WriteTraceRequestError(username, server_response.CREATE_SESSION_TOKEN + ": Error: " + ex.Message, ip, partner);
                    result = FormatError(server_response.CREATE_SESSION_TOKEN, ex.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    dbConnection.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                // This outer catch covers failures that happen before the connection is used, such
                // as converting the duration or parsing the JSON for the masked trace.
                WriteTraceRequestError(username, server_response.CREATE_SESSION_TOKEN + ": Error: " + ex.Message, ip, partner);
                result = FormatError(server_response.CREATE_SESSION_TOKEN, ex.Message, AuditResultCode.DiagnosticTrace, trace);
            }

            // The cast to JObject expects the result to serialize to a JSON object, which holds
            // for both the response object and the FormatError result that reach this line.
            WriteTraceResponseJson(username, ((JObject)JToken.FromObject(result)).ToString(), ip, partner);
            return result;
        }

        #endregion
    }
}
