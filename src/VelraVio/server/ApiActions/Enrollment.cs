/*
 * Handles the enroll service request. Execute first checks that the request JSON has a user name
 * or psn, registrationData, clientData and a session id, which may be taken from the server
 * session. It then opens a database connection, authorizes the partner's auth-server login, and
 * passes the registration to EnrollAppU2F with the fixed version string "U2F_V2". Applies lets a
 * caller pick this action by matching the request type against server_response.ENROLL, ignoring
 * case. Every failure path returns an error object from FormatError and does not throw.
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
    public class Enrollment : ApiAction, IApiAction
    {
        public bool Applies(string type)
        {
            // Determine if this is the correct action to use for the service request
            return (type.Equals(server_response.ENROLL, StringComparison.OrdinalIgnoreCase));
        }

        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            object msg;
            string sessionId;
            string appId = string.Empty;
            string securityLevel = string.Empty;
            string securityKeyName = string.Empty;

            // Check for possible psn ......
            username = GetUsername(json, username);
            // The IP data is kept as an object for AuthServerApi and as a string for the trace
            // entries.
            var ip = sp.GetIpAddressData();
            var ipAddress = ip.ToString();
            // The psn value is held in securityKeyName, and the request's securityKeyName value is
            // held in securityLevel. Only securityLevel is passed to EnrollAppU2F, and
            // securityKeyName is used only in the missing-identity check below.
            if (json["psn"] != null)
                securityKeyName = json["psn"].ToString();

            // Check for possible securityKeyName ......
            if (json["securityKeyName"] != null)
                securityLevel = json["securityKeyName"].ToString();

            // Check for possible code ......
            if (json["code"] != null)
                appId = json["code"].ToString();

            // Check for username
            if (username.IsNullOrEmpty() && securityKeyName.IsNullOrEmpty())
            {
                // The request is rejected only when both values are empty. For example, an empty
                // username with psn "x" passes this check.
                msg = FormatError(server_response.ENROLL, "user name and psn are missing in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, server_response.ENROLL + ": Bad Request - No Username/psn", ipAddress, partner);
                return msg;
            }

            // Check for registration data
            if (json["registrationData"] == null)
            {
                // These validation returns happen before the request JSON is traced and before any
                // database work.
                msg = FormatError(server_response.ENROLL, "registrationData missing in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, server_response.ENROLL + ": Bad Request - registrationData missing in request", ipAddress, partner);
                return msg;
            }
            string registrationData = json["registrationData"].ToString();

            // Check for client data
            if (json["clientData"] == null)
            {
                msg = FormatError(server_response.ENROLL, "clientData missing in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, server_response.ENROLL + ": Bad Request - clientData missing in request", ipAddress, partner);
                return msg;
            }
            string clientData = json["clientData"].ToString();

            // Check for sessionId
            if (json["sessionId"] == null)
            {
                // If we have a session id on the server, then it is OK...
                if (sp.Session["enroll_sessionId"] != null)
                {
                    // The stored session id is used once. Clearing it means a later request
                    // without a sessionId is rejected, unless the value is stored again.
                    sessionId = sp.Session["enroll_sessionId"].ToString();
                    sp.Session["enroll_sessionId"] = null;
                }
                else
                {
                    msg = FormatError(server_response.ENROLL, "sessionId missing in request", AuditResultCode.DiagnosticTrace, trace);
                    WriteTraceRequestError(username, server_response.ENROLL + ": Bad Request - sessionId missing in request", ipAddress, partner);
                    return msg;
                }
            }
            else
            {
                sessionId = json["sessionId"].ToString();
            }

            // The outer try catches failures that happen before the inner try starts, such as
            // tracing the request JSON or creating the Connection.
            try
            {
                string reqJson = json.ToString();
                WriteTraceRequestJson(username, reqJson, ipAddress, partner);

                // Open the database connection
                var db = new Connection();
                try
                {
                    // If Connect returns false, no enrollment is attempted and the database's last
                    // error is returned.
                    if (db.Connect(false))
                    {
                        db.OpenConnection();

                        var server = new AuthServerApi
                        {
                            ApiRequestData = FormatJson(reqJson),
                            IpAddressData = ip
                        };
                        // A null partner result means the call is not authorized. The server's
                        // error code is then mapped through AuditResultCode.Find and returned.
                        var tp = server.IsApiRequestAuthorized(db, partner.AuthServerLoginName, partner.AuthServerLoginPassword, ApiPermissionsEnum.AppFido, AuditAction.EnrollAppFido2);
                        if (tp == null)
                        {
                            WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", server_response.ENROLL, server.ErrorMsg, server.ErrorCode), ipAddress, partner);
                            msg = FormatError(server_response.ENROLL, server.ErrorMsg, AuditResultCode.Find(server.ErrorCode.Code), trace);
                            return msg;
                        }

                        // The user name is resolved through GetRealUserName on the open connection
                        // before it is passed on.
                        var retv = server.EnrollAppU2F(db, tp, GetRealUserName(db, username), appId,
                            securityLevel, registrationData, sessionId, clientData, "U2F_V2");

                        // This trace entry is written after every enroll attempt, whether or not
                        // it succeeded.
                        WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", server_response.ENROLL, server.ErrorMsg, server.ErrorCode), ipAddress, partner);
                        msg = retv ? FormatGoodResponse(server_response.ENROLL) : FormatError(server_response.ENROLL, server.ErrorMsg, AuditResultCode.Find(server.ErrorCode.Code), trace);
                    }
                    else
                    {
                        WriteTraceRequestError(username, (server_response.ENROLL + ": Error: " + db.GetLastError()), ipAddress, partner);
                        msg = FormatError(server_response.ENROLL, db.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ex)
                {
                    WriteTraceRequestError(username, (server_response.ENROLL + ": Error: " + ex.Message), ipAddress, partner);
                    msg = FormatError(server_response.ENROLL, ex.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    // Because this is in a finally block, the connection is closed on every path
                    // after it is created, including the early return after a failed
                    // authorization.
                    db.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                WriteTraceRequestError(username, (server_response.ENROLL + ": Error: " + ex.Message), ipAddress, partner);
                msg = FormatError(server_response.ENROLL, ex.Message, AuditResultCode.DiagnosticTrace, trace);
            }
            // Only paths that reach this point get their response traced as JSON. The validation
            // returns and the authorization-failure return skip this step.
            WriteTraceResponseJson(username, JObject.FromObject(msg).ToString(), ipAddress, partner);
            return msg;
        }
    }
}
