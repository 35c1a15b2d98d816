/*
 * Handles an API request whose type matches DELETE_DEVICE by removing one device, named by the
 * request's psn, for a user. The user name and psn are validated first, then the raw request is
 * traced and a database connection is opened. AuthServerApi authorizes the partner's credentials
 * for the DeleteDevice permission before it is asked to delete the device. Each failure is traced
 * and turned into a formatted error, and the connection is closed in a finally block once it
 * exists.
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
    public class DeleteDevice : ApiAction, IApiAction
    {
        public bool Applies(string type)
        {
            return type.Equals(server_response.DELETE_DEVICE, StringComparison.OrdinalIgnoreCase);
        }

        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            // GetUsername combines the request JSON with the passed user name; an empty result
            // stops the request before any database work.
            username = GetUsername(json, username);
            object result;
            var ip = sp.GetIpAddressData();
            var ipStr = ip.ToString();
            if (username.IsNullOrEmpty())
            {
                result = FormatError(server_response.DELETE_DEVICE, "user name is missing in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, server_response.DELETE_DEVICE + ": Bad Request - No Username/psn", ipStr, partner);
                return result;
            }
            string psn;
            // The psn identifies the device to delete, so a request lacking it is rejected before
            // the request is traced or the database is touched.
            if (json["psn"] != null)
                psn = json["psn"].ToString();
            else
            {
                result = FormatError(server_response.DELETE_DEVICE, "psn is missing in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, server_response.DELETE_DEVICE + ": Bad Request - No Username/psn", ipStr, partner);
                return result;
            }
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
                        // Authorization precedes deletion; a null login result ends the request
                        // with an error built from api.ErrorMsg and api.ErrorCode, and the finally
                        // block still closes the connection.
                        var asl = api.IsApiRequestAuthorized(sql, partner.AuthServerLoginName, partner.AuthServerLoginPassword, ApiPermissionsEnum.DeleteDevice, AuditAction.DeleteDevice);
                        if (asl == null)
                        {
                            WriteTraceRequestError(username, $"{server_response.DELETE_DEVICE}: Api Error={api.ErrorMsg} Code={api.ErrorCode}", ipStr, partner);
                            result = FormatError(server_response.DELETE_DEVICE, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace);
                            return result;
                        }
                        
                        // The user name goes to DeleteDevice as given, with no GetRealUserName
                        // lookup, and the call uses the login returned by authorization.
                        var good = api.DeleteDevice(sql, asl.AuthServerLoginName, asl.AuthServerLoginPassword, username, psn);
                        // A failed deletion is traced with the API error before that same error is
                        // formatted as the response.
                        if (!good)
                        {
                            WriteTraceRequestError(username, $"{server_response.DELETE_DEVICE}: Api Error={api.ErrorMsg} Code={api.ErrorCode}", ipStr, partner);
                        }
                        result = good ? FormatGoodResponse(server_response.DELETE_DEVICE) : FormatError(server_response.DELETE_DEVICE, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace);
                    }
                    else
                    {
                        WriteTraceRequestError(username, server_response.DELETE_DEVICE + ": Error: " + sql.GetLastError(), ipStr, partner);
                        result = FormatError(server_response.DELETE_DEVICE, sql.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ee)
                {
                    // Exceptions from the connection or API calls are traced and reported with
                    // DiagnosticTrace, and the finally block below still closes the connection.
                    WriteTraceRequestError(username, server_response.DELETE_DEVICE + ": Error: " + ee.Message, ipStr, partner);
                    result = FormatError(server_response.DELETE_DEVICE, ee.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    sql.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                // This outer handler covers failures before the connection exists, such as
                // serializing or tracing the request.
                WriteTraceRequestError(username, server_response.DELETE_DEVICE + ": Error: " + ex.Message, ipStr, partner);
                result = FormatError(server_response.DELETE_DEVICE, ex.Message, AuditResultCode.DiagnosticTrace, trace);
            }
            // The response is traced for every path that reaches here; the cast assumes the result
            // serializes to a JSON object.
            WriteTraceResponseJson(username, ((JObject)JToken.FromObject(result)).ToString(), ipStr, partner);
            return result;
        }
    }
}
