/*
 * Looks up an account by a mobile session token and returns its partner id and SSO name. Execute
 * reads the token from the request body, logs the request and opens a database connection. It then
 * checks the partner's credentials for read permission and asks the auth server API for the
 * matching activation record. A failure at each step becomes an error response built with this
 * action's type constant. Once the connection is created, it is closed on every path.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceModel;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

using VelraVio;
using VelraVio.Fido;
using VelraVio.server.Models;

using SyleLioClassLib;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Database;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Models;
using SyleLioClassLib.Extensions;

namespace VelraVio.server.ApiActions
{
    public class FindAccountBySession : ApiAction, IApiAction
    {
        public bool Applies(string type)
        {
            // The match ignores case and stores nothing, so Execute does not depend on this call
            // having been made.
            return type.Equals(server_response.FIND_ACCOUNT_BY_MOBILE_SESSION_TOKEN, StringComparison.OrdinalIgnoreCase);
        }

        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            object result;
            string mobSessionId = string.Empty;

            //Get IP address
            IpAddressData ipAddressData = sp.GetIpAddressData();
            string ipAddress = ipAddressData.ToString();

            // A missing token is not rejected: mobSessionId stays empty and the lookup below still
            // runs with it. No username check is made either.
            if (json["sessionToken"] != null)
            {
                mobSessionId = json["sessionToken"].ToString();
            }

            // The outer catch covers failures before the inner try, such as tracing the request or
            // constructing the connection. The inner finally closes the connection once it exists.
            try
            {
                //Write trace request
                string request = json.ToString();
                WriteTraceRequestJson(username, request, ipAddress, partner);
                
                Connection conn = new Connection();
                try
                {
                    if (conn.Connect(false) == true)
                    {
                        conn.OpenConnection();
                        AuthServerApi api = new AuthServerApi();
                        api.ApiRequestData = FormatJson(request);
                        api.IpAddressData = ipAddressData;
                        // Only whether the result is null is used here. The returned partner is
                        // discarded, and the lookup below takes only the session token.
                        if (api.IsApiRequestAuthorized(conn, partner.AuthServerLoginName, partner.AuthServerLoginPassword, ApiPermissionsEnum.READ_OPERATIONS,
                                                       AuditAction.FindUser) == null)
                        {
                            // Early return: finally still closes the connection, but the trace
                            // after the outer try is skipped, so this line is the only response
                            // trace for an authorization failure.
                            WriteTraceResponseJson(username, string.Format("Api Error={0} Code={1}", api.ErrorMsg, api.ErrorCode), ipAddress, partner);
                            result = FormatError(server_response.FIND_ACCOUNT_BY_MOBILE_SESSION_TOKEN, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace);
                            return result;
                        }

                        // A null record is treated as not found, and the cause is read from
                        // api.ErrorMsg and api.ErrorCode.
                        TablePartnerUserSSOActivation account = api.FindAccount(conn, mobSessionId);
                        if (account != null)
                        {
                            // The response carries only the partner id and SSO name from the
                            // record, tagged with this action's type.
                            result = new FindAccountResponse(account.PartnerId, account.SSOName, server_response.FIND_ACCOUNT_BY_MOBILE_SESSION_TOKEN);
                        }
                        else
                        {
                            WriteTraceResponseJson(username, string.Format("Api Error={0} Code={1}", api.ErrorMsg, api.ErrorCode), ipAddress, partner);
                            result = FormatError(server_response.FIND_ACCOUNT_BY_MOBILE_SESSION_TOKEN, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace);
                        }
                    }
                    else
                    {
                        // Failures that do not return log a short text trace here and then log the
                        // full error object again at the end, giving two response trace entries.
                        WriteTraceResponseJson(username, "Error: " + conn.GetLastError(), ipAddress, partner);
                        result = FormatError(server_response.FIND_ACCOUNT_BY_MOBILE_SESSION_TOKEN, conn.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ee)
                {
                    WriteTraceResponseJson(username, "Error: " + ee.Message, ipAddress, partner);
                    result = FormatError(server_response.FIND_ACCOUNT_BY_MOBILE_SESSION_TOKEN, ee.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    conn.CloseConnection();
                }
            }
            catch (Exception ee)
            {
                WriteTraceResponseJson(username, "Error: " + ee.Message, ipAddress, partner);
                result = FormatError(server_response.FIND_ACCOUNT_BY_MOBILE_SESSION_TOKEN, ee.Message, AuditResultCode.DiagnosticTrace, trace);
            }
            // Success and every non-returning failure reach this line, and the result is
            // serialized to JSON text for the trace before being returned.
            WriteTraceResponseJson(username, JToken.FromObject(result).ToString(), ipAddress, partner);
            return result;
        }
    }
}
