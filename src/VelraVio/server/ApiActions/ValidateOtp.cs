/*
 * Handles a validate-OTP request by reading the username, optional psn, the code and an optional
 * offline-code count from the request JSON. It then opens a database connection, authorizes the
 * calling partner against the auth server, and asks it to validate the code and issue offline
 * codes. A missing username or code returns an error before any connection is made. Other outcomes
 * become either a ValidateOathOtpResponse or a formatted error, and that result is traced as JSON
 * before it is returned.
 */
using Newtonsoft.Json.Linq;
using VelraVio.Fido;
using VelraVio.server.Models;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;
using System;

namespace VelraVio.server.ApiActions
{
    public class ValidateOtp : ApiAction, IApiAction
    {

        /// <summary>
        /// The request type is matched against VALIDATE_OTP ignoring case, so "validate_otp" and
        /// "VALIDATE_OTP" both select this action.
        /// </summary>
        public bool Applies(string type)
        {
            return type.Equals(server_response.VALIDATE_OTP, StringComparison.OrdinalIgnoreCase);
        }

        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            object result;
            string otp = string.Empty;
            short desiredOffLineCodes = 0;
            username = GetUsername(json, username);
            IpAddressData ipAddressData = sp.GetIpAddressData();
            string ipData = ipAddressData.ToString();

            if (username.IsNullOrEmpty())
            {
                result = base.FormatError(server_response.VALIDATE_OTP, "user name is missing in request", AuditResultCode.DiagnosticTrace, trace);
                // Only the missing-username case writes a trace entry before returning; the
                // missing-code return below writes none.
                WriteTraceRequestError(username, server_response.VALIDATE_OTP + ": Bad Request - No Username/psn", ipData, partner);

                return result;
            }

            string psn = string.Empty;
            if (json["psn"] != null)
                psn = json["psn"].ToString();

            if (json["otp"] != null)
                otp = json["otp"].ToString();

            // "code" is read after "otp", so it wins when both keys are present:
            // {"otp":"111","code":"222"} validates 222.
            if (json["code"] != null)
                otp = json["code"].ToString();

            if (otp.IsNullOrEmpty())
            {
                result = base.FormatError(server_response.VALIDATE_OTP, "code to validate is missing in request", AuditResultCode.DiagnosticTrace, trace);
                return result;
            }

            // The count is trimmed and parsed, so " 5 " gives 5. A blank value, or any parse
            // exception (which is swallowed), leaves the count at 0.
            if (json["ocodes"] != null)
            {
                try
                {
                    string countStr = json["ocodes"].ToString();
                    countStr = countStr.Trim();
                    if (!countStr.IsNullOrEmpty())
                        desiredOffLineCodes = countStr.ToInt16();
                }
                catch { }
            }

            try
            {
                string modifiedJson = json.ToString();
                // The request JSON is traced before connecting, and the same text is passed to the
                // auth server as ApiRequestData.
                WriteTraceRequestJson(username, modifiedJson, ipData, partner);
                var conn = new Connection();
                try
                {
                    if (conn.Connect(false))
                    {
                        conn.OpenConnection();

                        var authServerApi = new AuthServerApi()
                        {
                            ApiRequestData = FormatJson(modifiedJson),
                            IpAddressData = ipAddressData
                        };

                        // Authorization uses the partner's stored auth-server login and the
                        // permissions implied for OTP validation; a refusal is audited as
                        // LoginFailed.
                        var authorizedPartner = authServerApi.IsApiRequestAuthorized(conn,
                            partner.AuthServerLoginName,
                            partner.AuthServerLoginPassword,
                            ApiPermissionsExtensions.ImpliedPermissionsForValidateOtp,
                            AuditAction.LoginFailed);

                        // The cast to object forces a reference null check that bypasses any
                        // overloaded == on the partner type.
                        if ((object)authorizedPartner == null)
                        {
                            WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", server_response.VALIDATE_OTP, authServerApi.ErrorMsg, authServerApi.ErrorCode), ipData, partner);

                            result = base.FormatError(server_response.VALIDATE_OTP, authServerApi.ErrorMsg, AuditResultCode.Find(authServerApi.ErrorCode.Code), trace);
                            return result;
                        }

                        // Validation receives the name from GetRealUserName on the open
                        // connection, while every trace keeps the name taken from the request.
                        var success = authServerApi.ValidateOtpOfflineCodes(conn, authorizedPartner, GetRealUserName(conn, username), otp, psn, desiredOffLineCodes);
                        if (!success)
                        {
                            WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", server_response.VALIDATE_OTP, authServerApi.ErrorMsg, authServerApi.ErrorCode), ipData, partner);
                        }

                        // On success, the response carries the OcraServerCode and OfflineCodes
                        // that the validation call left on authServerApi.
                        result = success ? new ValidateOathOtpResponse(authServerApi.OcraServerCode, authServerApi.OfflineCodes, server_response.VALIDATE_OTP) :
                            FormatError(server_response.VALIDATE_OTP, authServerApi.ErrorMsg, AuditResultCode.Find(authServerApi.ErrorCode.Code), trace);
                    }
                    else
                    {
                        WriteTraceRequestError(username, server_response.VALIDATE_OTP + ": Error: " + conn.GetLastError(), ipData, partner);

                        result = base.FormatError(server_response.VALIDATE_OTP, conn.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ex)
                {
                    WriteTraceRequestError(username, server_response.VALIDATE_OTP + ": Error: " + ex.Message, ipData, partner);

                    result = base.FormatError(server_response.VALIDATE_OTP, ex.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    // This runs on every path through the inner try, including the early return
                    // after a failed authorization, so the connection is always closed.
                    conn.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                // This catches exceptions thrown outside the inner try, such as from the request
                // trace or from constructing the Connection.
                WriteTraceRequestError(username, server_response.VALIDATE_OTP + ": Error: " + ex.Message, ipData, partner);

                result = base.FormatError(server_response.VALIDATE_OTP, ex.Message, AuditResultCode.DiagnosticTrace, trace);
            }

            var jResponse = JToken.FromObject(result);
            // The cast assumes the result serializes to a JSON object, which holds for both the
            // response and the error shapes.
            WriteTraceResponseJson(username, ((JObject)jResponse).ToString(), ipData, partner);
            return result;
        }
    }
}
