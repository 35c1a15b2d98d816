/*
 * Handles an API request that asks the auth server to send a password recovery email. Execute
 * reads the target address and email options from the request JSON and rejects the request early
 * if no address or reset URL is given. It then opens a database connection, checks that the
 * partner's auth server login holds the send-recovery permission, and asks AuthServerApi to send
 * the email. Every outcome becomes a response object built by FormatError or FormatGoodResponse,
 * and only the paths that reach the end of Execute trace that response.
 */
using Newtonsoft.Json.Linq;
using VelraVio.Fido;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using System;

namespace VelraVio.server.ApiActions
{
    public class SendPasswordRecovery : ApiAction, IApiAction
    {
        /// <summary>
        /// Matches the request type against the SEND_PASSWORD_RECOVERY constant, ignoring case.
        /// </summary>
        public bool Applies(string type)
        {
            return type.Equals(server_response.SEND_PASSWORD_RECOVERY, StringComparison.OrdinalIgnoreCase);
        }

        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            Object ret;

            string subject = string.Empty;
            string body = string.Empty;
            string mail = string.Empty;
            string url = string.Empty;

            bool html = false;
            var ipData = sp.GetIpAddressData();
            var ipAddressData = ipData.ToString();

            if (json["email"] != null)
            {
                mail = json["email"].ToString();
            }

            // "account" is a fallback, read only when "email" is absent or empty; for example
            // {"account":"x"} yields mail "x".
            if (mail.IsNullOrEmpty() && json["account"] != null)
            {
                mail = json["account"].ToString();
            }

            if (mail.IsNullOrEmpty())
            {
                ret = FormatError(server_response.SEND_PASSWORD_RECOVERY, "account is missing in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, server_response.SEND_PASSWORD_RECOVERY + ": Bad Request - No account", ipAddressData, partner);
                return ret;
            }
            // Subject and body stay empty strings when absent, and nothing rejects them.
            if (json["emailSubject"] != null)
            {
                subject = json["emailSubject"].ToString();
            }
            if (json["emailBody"] != null)
            {
                body = json["emailBody"].ToString();
            }
            if (json["resetPasswordUrl"] != null)
            {
                url = json["resetPasswordUrl"].ToString();
            }
            if (url.IsNullOrEmpty())
            {
                ret = FormatError(server_response.SEND_PASSWORD_RECOVERY, "resetPasswordUrl is missing in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, server_response.SEND_PASSWORD_RECOVERY + ": Bad Request - No ResetPasswordUrl", ipAddressData, partner);
                return ret;
            }
            if (json["html"] != null)
            {
                // The value is turned into a string and then an integer, and html becomes true
                // only when EmailFormat.Find maps that number to Html; a missing key leaves it
                // false.
                html = EmailFormat.Find(((string)json["html"].ToString()).ToInt32()) == EmailFormat.Html;
            }

            try
            {
                // The whole request JSON is traced and also handed to AuthServerApi as
                // ApiRequestData.
                var logInfo = (string)json.ToString();

                WriteTraceRequestJson(username, logInfo, ipAddressData, partner);


                var cn = new Connection();
                try
                {
                    // If Connect(false) fails, cn.GetLastError() is used in both the trace and the
                    // error response.
                    if (cn.Connect(false))
                    {
                        cn.OpenConnection();


                        var api = new AuthServerApi
                        {                            
                            ApiRequestData = FormatJson(logInfo),
                            IpAddressData = ipData
                        };
                        // A null result is treated as a refusal, and api.ErrorMsg and
                        // api.ErrorCode then describe it. This return skips the response trace at
                        // the end, but the finally block still closes the connection.
                        var apiPartner = api.IsApiRequestAuthorized(cn, partner.AuthServerLoginName, partner.AuthServerLoginPassword, ApiPermissionsEnum.SendPasswordRecoveryEmail, AuditAction.PasswordRecovery);
                        if (apiPartner == null)
                        {
                            WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}",
                                server_response.SEND_PASSWORD_RECOVERY,
                                api.ErrorMsg, api.ErrorCode), ipAddressData, partner);
                            ret = FormatError(server_response.SEND_PASSWORD_RECOVERY, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace);
                            return ret;
                        }

                        // The partner returned by the authorization check is passed on, not the
                        // incoming partner.
                        var result = api.SendPasswordRecoveryEmail(cn, apiPartner, mail, subject, body, url, html);

                        if (!result)
                        {
                            WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}",
                                server_response.SEND_PASSWORD_RECOVERY, api.ErrorMsg, api.ErrorCode), ipAddressData, partner);
                        }
                        // On failure, the error code is mapped through AuditResultCode.Find so the
                        // response carries the API's own code rather than DiagnosticTrace.
                        ret = result ? FormatGoodResponse(server_response.SEND_PASSWORD_RECOVERY) : FormatError(server_response.SEND_PASSWORD_RECOVERY, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace);
                    }
                    else
                    {
                        WriteTraceRequestError(username, server_response.SEND_PASSWORD_RECOVERY + ": Error: " + cn.GetLastError(), ipAddressData, partner);
                        ret = FormatError(server_response.SEND_PASSWORD_RECOVERY, cn.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions thrown while connected become DiagnosticTrace errors, and the
                    // finally block closes the connection on every path.
                    ret = FormatError(server_response.SEND_PASSWORD_RECOVERY, ex.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                   cn.CloseConnection();
                }
            }

            catch (Exception ex)
            {
                // Catches failures outside the connection block, such as tracing the request JSON
                // or creating the connection.
                ret = FormatError(server_response.SEND_PASSWORD_RECOVERY, ex.Message, AuditResultCode.DiagnosticTrace, trace);
            }
            // ret is serialized through JToken.FromObject and cast to JObject, so it must
            // serialize as a JSON object.
            WriteTraceResponseJson(username, ((JObject)JToken.FromObject(ret)).ToString(), ipAddressData, partner);

            return ret;
        }
    }
}
