/*
 * Handles an API request that deletes a user's registered security key. The user name and key name
 * are checked first, and a failed check returns an error straight away. An optional
 * securityKeyType field decides whether the key name is treated as a key handle or a public key.
 * The partner is then authorized against the auth server with admin-settings permission, and only
 * then is the delete requested on the same database connection. Each step writes request, error
 * and response traces for the partner.
 */
using Newtonsoft.Json.Linq;
using VelraVio.Fido;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using System;
using System.Web;

namespace VelraVio.server.ApiActions
{
    public class DeleteKey : ApiAction, IApiAction
    {
        /// <summary>
        /// The action type is matched without regard to case, so "delete" variants in any casing
        /// route here.
        /// </summary>
        public bool Applies(string type)
        {
            return type.Equals(server_response.DELETE_SECRET_KEY, StringComparison.OrdinalIgnoreCase);
        }
        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            object jsonResponse;
            username = GetUsername(json, username);
            var ipAddressData = sp.GetIpAddressData();
            var ipAddress = ipAddressData.ToString();
            // This early return writes no trace at all, neither request nor response.
            if (username.IsNullOrEmpty())
            {
                jsonResponse = FormatError(server_response.DELETE_SECRET_KEY, "user name is missing in request", AuditResultCode.DiagnosticTrace, trace);
                return jsonResponse;
            }

            string secretKeyName;
            if (json["securityKeyName"] != null)
            {
                secretKeyName = json["securityKeyName"].ToString();
            }
            else
            {
                jsonResponse = FormatError(server_response.DELETE_SECRET_KEY, "securityKeyName is missing in request", AuditResultCode.DiagnosticTrace, trace);
                // Like the other early returns, this one skips the request and response traces at
                // the end of the method.
                WriteTraceRequestError(username, $"{server_response.DELETE_SECRET_KEY}: Bad Request - No Username/psn", ipAddress, partner);
                return jsonResponse;
            }

            // Only "0" or "keyHandle" in any casing selects KeyHandle. Any other value keeps
            // PublicKey, and so does a missing field. For example, "KEYHANDLE" gives KeyHandle,
            // while "1" or "" gives PublicKey.
            var secretKeyTypeIndicator = DeleteSecurityKeyIndicatorEnum.PublicKey; // default is public key
            if (json["securityKeyType"] != null)
            {
                string keyCode = json["securityKeyType"].ToString();
                if (keyCode.Equals("0")
                    || keyCode.Equals("keyHandle", StringComparison.OrdinalIgnoreCase))
                {
                    secretKeyTypeIndicator = DeleteSecurityKeyIndicatorEnum.KeyHandle;
                }
                // else default of PublicKey
            }
            try
            {
                // The request JSON is traced before any database work, so it is recorded even when
                // connecting fails.
                string serverApiRequest = json.ToString();
                WriteTraceRequestJson(username, serverApiRequest, ipAddress, partner);

                var conn = new Connection();
                // The inner try owns the connection, and its finally closes it after success,
                // after an exception and after the early return for a failed authorization.
                try {
                    if (conn.Connect(false)) {
                        conn.OpenConnection();
                        var api = new AuthServerApi { ApiRequestData = FormatJson(serverApiRequest), IpAddressData = ipAddressData };
                        // Authorization uses the partner's stored login and needs AdminSettings
                        // permission. A null result means the request was refused, and the API's
                        // message and code become the error response.
                        var authPart = api.IsApiRequestAuthorized(conn, partner.AuthServerLoginName, partner.AuthServerLoginPassword, ApiPermissionsEnum.AdminSettings, AuditAction.DeleteKeyU2F);
                        if (authPart == null) {
                            WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", server_response.DELETE_SECRET_KEY, api.ErrorMsg, api.ErrorCode), ipAddress, partner);
                            jsonResponse = FormatError(server_response.DELETE_SECRET_KEY, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace);
                            return jsonResponse;
                        }
                        // The delete uses the credentials that authorization returned, not the
                        // partner's own. It also uses the user name as resolved by GetRealUserName
                        // on the same open connection.
                        var success = api.DeleteSecurityKey(conn, authPart.AuthServerLoginName, authPart.AuthServerLoginPassword, GetRealUserName(conn, username), serverAppId, secretKeyName, secretKeyTypeIndicator);
                        if (!success) {
                                WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", server_response.DELETE_SECRET_KEY, api.ErrorMsg, api.ErrorCode), ipAddress, partner);
                        }
                        // When the delete fails, the API error code is mapped through
                        // AuditResultCode.Find, as in the authorization branch.
                        jsonResponse = success ? FormatGoodResponse(server_response.DELETE_SECRET_KEY) : FormatError(server_response.DELETE_SECRET_KEY, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace);
                    }
                    else {
                        WriteTraceRequestError(username, server_response.DELETE_SECRET_KEY + ": Error: " + conn.GetLastError(), ipAddress, partner);
                        jsonResponse = FormatError(server_response.DELETE_SECRET_KEY, conn.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                } catch (Exception e) {
                    WriteTraceRequestError(username, server_response.DELETE_SECRET_KEY + ": Error: " + e.Message, ipAddress, partner);
                    jsonResponse = FormatError(server_response.DELETE_SECRET_KEY, e.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally {
                    conn.CloseConnection();
                }
            }
            catch (Exception e)
            {
                // This outer handler catches exceptions thrown outside the inner try, such as from
                // turning the request into a string, tracing it or creating the Connection.
                WriteTraceRequestError(username, server_response.DELETE_SECRET_KEY + ": Error: " + e.Message, ipAddress, partner);
                jsonResponse = FormatError(server_response.DELETE_SECRET_KEY, e.Message, AuditResultCode.DiagnosticTrace, trace);
            }
            // The response is traced only on paths that reach this point, which excludes the
            // validation and authorization early returns.
            WriteTraceResponseJson(username, JToken.FromObject(jsonResponse).ToString(), ipAddress, partner);
            return jsonResponse;
        }
    }
}
