/*
 * Handles an API request asking the authentication server to create a server challenge for a user
 * or a psn. Execute reads the username and an optional psn from the request JSON and rejects the
 * request when both are empty. Otherwise it opens a database connection, checks the partner's API
 * credentials and permission, and asks AuthServerApi to create the challenge. Success returns a
 * response carrying the OCRA server code and offline codes, and each failure returns a formatted
 * error. The connection is closed in a finally block.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Web.SessionState;
using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Models;
using VelraVio.server.Models;
using SyleLioClassLib.Extensions;
using VelraVio.Fido;

namespace VelraVio.server.ApiActions
{
    public class CreateServerChallenge : ApiAction, IApiAction
    {
        /// <summary>
        /// Matching ignores case, so any casing of the action constant selects this handler.
        /// </summary>
        public bool Applies(string type)
        {
            return type.Equals(server_response.CREATE_SERVER_CHALLENGE, StringComparison.OrdinalIgnoreCase);
        }

        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            username = GetUsername(json, username);

            object ret;
            IpAddressData ipData = sp.GetIpAddressData();
            string ipAddress = ipData.ToString();

            // Defaulting to empty lets the check below treat an absent psn the same as an empty
            // one.
            string psn = string.Empty;

            //if supplied use the request psn as opposed to the context
            if (json["psn"] != null)
            {
                psn = json["psn"].ToString();
            }

            // Either value alone is enough, so the request is rejected only when both are missing.
            // This early return also skips the request and response trace writes further down.
            if (username.IsNullOrEmpty() && psn.IsNullOrEmpty())
            {
                ret = FormatError(server_response.CREATE_SERVER_CHALLENGE, "user name and psn are missing in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, server_response.CREATE_SERVER_CHALLENGE + ": Bad Request - No Username/psn", ipAddress, partner);
                return ret;
            }

            try
            {
                string jstr = json.ToString();
                WriteTraceRequestJson(username, jstr, ipAddress, partner);

                Connection conn = new Connection();
                // The inner try makes CloseConnection run even when authorization or challenge
                // creation throws. The outer catch covers failures before that, such as
                // serializing the request or writing its trace.
                try
                {
                    if (conn.Connect(false))
                    {
                        conn.OpenConnection();

                        AuthServerApi api = new AuthServerApi()
                        {
                            ApiRequestData = ApiAction.FormatJson(jstr),
                            IpAddressData = ipData
                        };

                        // A null result means authorization failed, and the reason is read from
                        // api.ErrorMsg and api.ErrorCode. On success, the returned partner record,
                        // not the incoming one, is used to create the challenge.
                        TablePartner tblPart = api.IsApiRequestAuthorized(conn, partner.AuthServerLoginName, partner.AuthServerLoginPassword, ApiPermissionsEnum.RestApiUsage, AuditAction.CreateServerChallenge );

                        if (tblPart == null)
                        {
                            WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", server_response.CREATE_SERVER_CHALLENGE, api.ErrorMsg, api.ErrorCode), ipAddress, partner);
                            ret = FormatError(server_response.CREATE_SERVER_CHALLENGE, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace);
                            return ret;
                        }

                        // The username is resolved through GetRealUserName on the open connection,
                        // while psn is passed as given and may be empty. A true result means api
                        // now holds the OcraServerCode and OfflineCodes used to build the
                        // response.
                        ret = api.CreateServerChallenge(conn, tblPart, GetRealUserName(conn, username), psn) ? new ValidateOathOtpResponse(api.OcraServerCode, api.OfflineCodes, server_response.CREATE_SERVER_CHALLENGE) : FormatError(server_response.CREATE_SERVER_CHALLENGE, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace);
                    }
                    else
                    {
                        WriteTraceRequestError(username, server_response.CREATE_SERVER_CHALLENGE + ": Error: " + conn.GetLastError(), ipAddress, partner);
                        ret = FormatError(server_response.CREATE_SERVER_CHALLENGE, conn.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ex)
                {
                    WriteTraceRequestError(username, server_response.CREATE_SERVER_CHALLENGE + ": Error: " + ex.Message, ipAddress, partner);
                    ret = FormatError(server_response.CREATE_SERVER_CHALLENGE, ex.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    conn.CloseConnection();
                }
            }
            catch (Exception e)
            {
                WriteTraceRequestError(username, server_response.CREATE_SERVER_CHALLENGE + ": Error: " + e.Message, ipAddress, partner);
                ret = FormatError(server_response.CREATE_SERVER_CHALLENGE, e.Message, AuditResultCode.DiagnosticTrace, trace);
            }

            // Every path except the two early returns reaches this trace, so both error and
            // success responses are logged after serialization.
            WriteTraceResponseJson(username, JToken.FromObject(ret).ToString(), ipAddress, partner);
            return ret;
        }
    }
}
