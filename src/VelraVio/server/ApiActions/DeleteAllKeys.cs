/*
 * Handles an API request whose type matches DELETE_ALL_SECRET_KEYS by deleting a user's security
 * key for the given server app id. The request is checked for a user name and traced, then a
 * database connection is opened. AuthServerApi authorizes the partner's credentials for the
 * DeleteKeyU2F permission and only then performs the deletion. Every outcome becomes a formatted
 * response object, and the connection is closed in a finally block once it exists.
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
using System.Web.UI;

namespace VelraVio.server.ApiActions
{
    public class DeleteAllKeys : ApiAction, IApiAction
    {
        public bool Applies(string type)
        {
            return type.Equals(server_response.DELETE_ALL_SECRET_KEYS, StringComparison.OrdinalIgnoreCase);
        }

        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            // GetUsername works from the request JSON and the passed user name, and the empty
            // check below runs on its result.
            username = GetUsername(json, username);
            object result;
            // The IP data is read before validation so that even the missing-user error trace
            // carries the caller's address.
            var ip = sp.GetIpAddressData();
            var ipStr = ip.ToString();
            if (username.IsNullOrEmpty())
            {
                result = FormatError(server_response.DELETE_ALL_SECRET_KEYS, "user name is missing in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, server_response.DELETE_ALL_SECRET_KEYS + ": [ServerProxy] Bad Request - No Username/psn", ipStr, partner);
                return result;
            }
            // The outer try catches failures before the connection exists, such as serializing or
            // tracing the request, where there is nothing to close.
            try
            {
                string rawJson = json.ToString();
                WriteTraceRequestJson(username, rawJson, ipStr, partner);
                var sql = new Connection();
                try
                {
                    if (sql.Connect())
                    {
                        sql.OpenConnection();
                        var api = new AuthServerApi
                        {
                            ApiRequestData = FormatJson(rawJson),
                            IpAddressData = ip
                        };
                        // Authorization runs before any deletion; a null login result is treated
                        // as refusal, and api.ErrorMsg and api.ErrorCode build the error, with the
                        // finally block still closing the connection.
                        var asl = api.IsApiRequestAuthorized(sql, partner.AuthServerLoginName, partner.AuthServerLoginPassword, ApiPermissionsEnum.DeleteKeyU2F, AuditAction.DeleteKeyU2F);
                        if (asl == null)
                        {
                            WriteTraceRequestError(username, $"{server_response.DELETE_ALL_SECRET_KEYS}: Api Error={api.ErrorMsg} Code={api.ErrorCode}", ipStr, partner);
                            result = FormatError(server_response.DELETE_ALL_SECRET_KEYS, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace);
                            return result;
                        }
                        // Deletion uses the login returned by authorization rather than the
                        // partner's own credentials, and the user name is first resolved by
                        // GetRealUserName on the same open connection.
                        result = api.DeleteSecurityKey(sql, asl.AuthServerLoginName, asl.AuthServerLoginPassword, GetRealUserName(sql, username), serverAppId)
                            ? FormatGoodResponse(server_response.DELETE_ALL_SECRET_KEYS)
                            : FormatError(server_response.DELETE_ALL_SECRET_KEYS, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace);
                    }
                    else
                    {
                        WriteTraceRequestError(username, server_response.DELETE_ALL_SECRET_KEYS + ": Error: " + sql.GetLastError(), ipStr, partner);
                        result = FormatError(server_response.DELETE_ALL_SECRET_KEYS, sql.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ee)
                {
                    result = FormatError(server_response.DELETE_ALL_SECRET_KEYS, ee.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    sql.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                result = FormatError(server_response.DELETE_ALL_SECRET_KEYS, ex.Message, AuditResultCode.DiagnosticTrace, trace);
            }
            // Every path reaching here has assigned result; the cast assumes it serializes to a
            // JSON object, otherwise the cast throws.
            WriteTraceResponseJson(username, ((JObject)JToken.FromObject(result)).ToString(), ipStr, partner);
            return result;
        }
    }
}
