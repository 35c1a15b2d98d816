/*
 * Handles a password-recovery change-password request. It reads the new password, registration id
 * and mobile id, which are required, plus an optional email sender, subject, body and HTML flag
 * from the dynamic JSON; a missing required value returns a traced error at once. It then logs the
 * request with the password masked, opens a database connection and checks that the partner's
 * auth-server login may run password recovery. The values then go to
 * AuthServerApi.PasswordRecoveryChangePassword, and the connection is closed in a finally block
 * once it has been created.
 */
using Newtonsoft.Json.Linq;
using VelraVio.Fido;
using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;
using System;
using SyleLioClassLib.Constants;
using Enums = SyleLioClassLib.Enums;
namespace VelraVio.server.ApiActions
{
    public class PasswordRecoveryChangePassword: ApiAction, IApiAction
    {
        /**
         * This method is used to determine if the requested ActionType parameter can be handled
         * by this method
         * 
         * @param type This is the requested ActionType parameter from the request
         * @return TRUE if this class can process the request, FALSE otherwise
         */
        public bool Applies(string type)
        {
            // The ordinal, case-insensitive comparison matches the action name in any letter case,
            // independent of culture.
            if (type.Equals(server_response.PASSWORD_RECOVERY_CHANGE_PASSWORD, StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        /// <summary>
        /// Returns either a FormatError object or a FormatGoodResponse object. Required fields are
        /// checked in the order pw, rid, mid, so a request missing several of them reports only the
        /// first.
        /// </summary>
        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            object JsonResponse;

            // pw is a required input value
            string Password = "";
            if (json["pw"] != null)
                Password = json["pw"].ToString();
            // A pw key that is present but empty is rejected the same way as an absent one.
            if(Password.IsNullOrEmpty())
            {
                JsonResponse = FormatError(server_response.PASSWORD_RECOVERY_CHANGE_PASSWORD, "pw" + " is missing in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, server_response.PASSWORD_RECOVERY_CHANGE_PASSWORD + ": Bad Request - No " + "pw", sp.GetIpAddressData().ToString(), partner);
                return JsonResponse;
            }

            // rid is a required input value
            string ProfileRegistrationId = "";
            if (json["rid"] != null)
                ProfileRegistrationId = json["rid"].ToString();
            if(ProfileRegistrationId.IsNullOrEmpty())
            {
                JsonResponse = FormatError(server_response.PASSWORD_RECOVERY_CHANGE_PASSWORD, "rid" + " is missing in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, server_response.PASSWORD_RECOVERY_CHANGE_PASSWORD + ": Bad Request - No " + "rid", sp.GetIpAddressData().ToString(), partner);
                return JsonResponse;
            }

            // mid is a required input value
            string ProfileMobileId = "";
            if (json["mid"] != null)
                ProfileMobileId = json["mid"].ToString();
            if(ProfileMobileId.IsNullOrEmpty())
            {
                JsonResponse = FormatError(server_response.PASSWORD_RECOVERY_CHANGE_PASSWORD, "mid" + " is missing in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, server_response.PASSWORD_RECOVERY_CHANGE_PASSWORD + ": Bad Request - No " + "mid", sp.GetIpAddressData().ToString(), partner);
                return JsonResponse;
            }

            // fromEmailName is an optional input value
            string FromEmailName = "";
            // Optional email fields default to empty strings when absent and are passed on
            // unchanged.
            if (json["fromEmailName"] != null)
                FromEmailName = json["fromEmailName"].ToString();

            // fromEmailAddress is an optional input value
            string FromEmailAddress = "";
            if (json["fromEmailAddress"] != null)
                FromEmailAddress = json["fromEmailAddress"].ToString();

            // emailSubject is an optional input value
            string EmailSubject = "";
            if (json["emailSubject"] != null)
                EmailSubject = json["emailSubject"].ToString();

            // emailBody is an optional input value
            string EmailBody = "";
            if (json["emailBody"] != null)
                EmailBody = json["emailBody"].ToString();

            // html is an optional input value
            bool HtmlEmail = false;
            if (json["html"] != null)
            {
                string value = json["html"].ToString();
                // Only the exact text "1" turns on HTML email; values such as "true" or "yes"
                // leave it as plain text.
                if (!value.IsNullOrEmpty() && value.Equals("1"))
                    HtmlEmail = true;
            }

            var clientIp = sp.GetIpAddressData();

            try
            {
                // The request is serialized and parsed into a separate token, so masking the
                // password changes only the traced copy. FormatJson below still receives the
                // unmasked string.
                string str = json.ToString();
                JToken traceJson = JToken.Parse(str);
                // Masking applies only when the request parses as an object; any other token shape
                // is traced as it is.
                if (traceJson is JObject)
                    traceJson["pw"] = "********";
                WriteTraceRequestJson(username, traceJson.ToString(), clientIp.ToString(), partner);
                // The connection is created before the inner try, so the finally block can always
                // reach it. A failure in this constructor or in the trace above falls to the outer
                // catch instead.
                Connection conn = new Connection();
                try
                {
                    // On a failed connect, the same GetLastError text goes into both the trace and
                    // the response.
                    if (conn.Connect(false) == false)
                    {
                        WriteTraceRequestError(username, server_response.PASSWORD_RECOVERY_CHANGE_PASSWORD + ": Error: " + conn.GetLastError(), clientIp.ToString(), partner);
                        JsonResponse = FormatError(server_response.PASSWORD_RECOVERY_CHANGE_PASSWORD, conn.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                    else
                    {
                        conn.OpenConnection();

                        var api = new AuthServerApi();
                        api.ApiRequestData = FormatJson(str);
                        api.IpAddressData = clientIp;
                        // The partner's stored auth-server credentials must hold the
                        // ValidateAuthenticationRequest permission, and the check is audited as
                        // PasswordRecovery. It yields the authorized partner or null, with
                        // ErrorMsg and ErrorCode set on the api object.
                        var innerPartner = api.IsApiRequestAuthorized(conn, partner.AuthServerLoginName, partner.AuthServerLoginPassword, Enums.ApiPermissionsEnum.ValidateAuthenticationRequest, AuditAction.PasswordRecovery);
                        if (innerPartner == null)
                        {
                            WriteTraceRequestError(username, String.Format("{0}: Api Error={1} Code={2}", server_response.PASSWORD_RECOVERY_CHANGE_PASSWORD, api.ErrorMsg, api.ErrorCode), clientIp.ToString(), partner);
                            // This early return still runs the finally block that closes the
                            // connection, but it skips the response trace at the end of the
                            // method.
                            return FormatError(server_response.PASSWORD_RECOVERY_CHANGE_PASSWORD, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace);
                        }

                        // Note that the address is passed before the name, the reverse of the
                        // order in which they were read. A false result becomes an error whose
                        // code comes from AuditResultCode.Find on the api's error code.
                        JsonResponse = api.PasswordRecoveryChangePassword(conn,
                                                                          innerPartner,
                                                                          FromEmailAddress,
                                                                          FromEmailName,
                                                                          EmailSubject,
                                                                          EmailBody,
                                                                          ProfileRegistrationId,
                                                                          ProfileMobileId,
                                                                          Password,
                                                                          HtmlEmail)
                                      == false ? FormatError(server_response.PASSWORD_RECOVERY_CHANGE_PASSWORD, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace)
                                      : FormatGoodResponse(server_response.PASSWORD_RECOVERY_CHANGE_PASSWORD);
                    }
                }
                catch(Exception e)
                {
                    // Failures after the connection object exists land here, and the resulting
                    // error still reaches the response trace below.
                    JsonResponse = FormatError(server_response.PASSWORD_RECOVERY_CHANGE_PASSWORD, e.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    conn.CloseConnection();
                }
            }
            catch (Exception e)
            {
                // Parsing or tracing failures before the connection exists are reported here with
                // a diagnostic-trace code.
                JsonResponse = FormatError(server_response.PASSWORD_RECOVERY_CHANGE_PASSWORD, e.Message, AuditResultCode.DiagnosticTrace, trace);
            }
            // The response object is serialized through JObject.FromObject only for the trace; the
            // object itself is returned unchanged.
            WriteTraceResponseJson(username, JObject.FromObject(JsonResponse).ToString(), clientIp.ToString(), partner);
            return JsonResponse;
        }
    }
}
