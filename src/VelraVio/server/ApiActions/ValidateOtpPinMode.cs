/*
 * Handles a request that checks a one-time code and, when it is accepted, stores the supplied pin
 * as the user's login password. Execute first checks that the reset is allowed and that the
 * request has a username, an otp or code, and a pin that passes the pin rule. It then logs the
 * request with the pin masked, opens a database connection and authorizes the call with the
 * partner's credentials. Next it looks up the user, validates the code and updates the user
 * record. Each failure returns an error object built by FormatError and writes a trace entry.
 */
using Newtonsoft.Json.Linq;
using VelraVio.Fido;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;
using System;

namespace VelraVio.server.ApiActions
{
    public class ValidateOtpPinMode : ApiAction, IApiAction
    {
        /// <summary>
        /// Matches the request type case-insensitively, so any casing of the VALIDATE_OTP_PIN_MODE
        /// constant selects this action.
        /// </summary>
        public bool Applies(string type)
        {
            return type.Equals(server_response.VALIDATE_OTP_PIN_MODE, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns either the good response or a FormatError object. Early input failures all give
        /// the same generic message, and the specific reason goes only to the trace.
        /// </summary>
        public dynamic Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            object ret;

            string otp = string.Empty;
            string pin = string.Empty;
            IpAddressData ip = sp.GetIpAddressData();
            // The string form of the caller's IP data is passed as the phone argument to every
            // trace call below.
            string phone = ip.ToString();

            // This gate runs before the request body is read, so the request is rejected when
            // Util.IsVpnResetPinAllowed returns false, whatever the body holds.
            bool vpn = Util.IsVpnResetPinAllowed();
            if (!vpn)
            {
                ret = FormatError(server_response.VALIDATE_OTP_PIN_MODE, "data is missing/incorrect in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, server_response.VALIDATE_OTP_PIN_MODE + ": Invalid Request. WebUtil.IsVpnResetPinAllowed() = false", phone, partner);
                return ret;
            }

            // The username resolved from the json replaces the parameter, and an empty result is
            // rejected.
            username = GetUsername(json, username);
            if (username.IsNullOrEmpty())
            {
                ret = FormatError(server_response.VALIDATE_OTP_PIN_MODE, "data is missing/incorrect in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, server_response.VALIDATE_OTP_PIN_MODE + ": Bad Request - No Username", phone, partner);
                return ret;
            }

            // psn is optional; when absent, an empty string is passed to ValidateOtp.
            string q = string.Empty;
            if (json["psn"] != null)
            {
                q = json["psn"].ToString();
            }

            if (json["otp"] != null)
            {
                otp = json["otp"].ToString();
            }

            // "code" is read after "otp", so it wins when both are sent:
            // {"otp":"111","code":"222"} validates "222".
            if (json["code"] != null)
            {
                otp = json["code"].ToString();
            }

            // Trimming makes a whitespace-only code empty, so it is rejected by the next check.
            otp = otp.Trim();
            if (otp.IsNullOrEmpty())
            {
                ret = FormatError(server_response.VALIDATE_OTP_PIN_MODE, "data is missing/incorrect in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, server_response.VALIDATE_OTP_PIN_MODE + ": Bad Request - No otp/code", phone, partner);
                return ret;
            }

            if (json["pin"] != null)
            {
                pin = json["pin"].ToString();
                pin = pin.Trim();
            }

            // A missing pin and a whitespace-only pin both end up empty here and are rejected.
            if (pin.IsNullOrEmpty())
            {
                ret = FormatError(server_response.VALIDATE_OTP_PIN_MODE, "data is missing/incorrect in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, server_response.VALIDATE_OTP_PIN_MODE + ": Bad Request - No pin", phone, partner);
                return ret;
            }
            
            if (!Util.IsPasswordPinOk(pin))
            {
                ret = FormatError(server_response.VALIDATE_OTP_PIN_MODE, "data is missing/incorrect in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, server_response.VALIDATE_OTP_PIN_MODE + ": Bad Request - Invalid Pin/Password", phone, partner);
                return ret;
            }
            
            // The outer catch covers failures outside the inner block, such as building the
            // Connection or closing it in the finally.
            try
            {
                string jr = json.ToString();

                // The pin is masked before the request body is traced, so the new password is not
                // written in plain text.
                WriteTraceRequestJson(username, MaskPin(jr), phone, partner);

                Connection c = new Connection();
                try
                {
                    // When Connect fails, the connection's last error text becomes both the trace
                    // entry and the client error message.
                    if (c.Connect(false))
                    {
                        c.OpenConnection();

                        AuthServerApi a = new AuthServerApi()
                        {
                            ApiRequestData = FormatJson(jr),
                            IpAddressData = ip
                        };

                        // Authorizes with the partner's stored login and password for the OTP_PIN
                        // permission. A null result means the call was refused, and a's ErrorMsg
                        // and ErrorCode describe why.
                        TablePartner p = a.IsApiRequestAuthorized(c, partner.AuthServerLoginName,
                            partner.AuthServerLoginPassword, ApiPermissionsEnum.OTP_PIN, AuditAction.OTPValidation);
                        if (p == null)
                        {
                            WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}",
                                server_response.VALIDATE_OTP_PIN_MODE, a.ErrorMsg, a.ErrorCode), phone, partner);
                            ret = FormatError(server_response.VALIDATE_OTP_PIN_MODE, a.ErrorMsg,
                                AuditResultCode.Find(a.ErrorCode.Code), trace);
                            return ret;
                        }

                        // The user is looked up under the name that GetRealUserName resolves, and
                        // ValidateOtp later uses the same resolution.
                        TablePartnerUser u = a.FindUser(c, p, GetRealUserName(c, username));
                        if (u == null)
                        {
                            WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}",
                                server_response.VALIDATE_OTP_PIN_MODE, a.ErrorMsg, a.ErrorCode), phone, partner);
                            ret = FormatError(server_response.VALIDATE_OTP_PIN_MODE, a.ErrorMsg,
                                AuditResultCode.Find(a.ErrorCode.Code), trace);
                            WriteTraceResponseJson(username, JObject.FromObject(ret).ToString(), phone, partner);
                            return ret;
                        }

                        if (!a.ValidateOtp(c, p, GetRealUserName(c, username), otp, q))
                        {
                            WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}",
                                server_response.VALIDATE_OTP_PIN_MODE, a.ErrorMsg, a.ErrorCode), phone, partner);
                            ret = FormatError(server_response.VALIDATE_OTP_PIN_MODE, a.ErrorMsg,
                                AuditResultCode.Find(a.ErrorCode.Code), trace);
                        }
                        else
                        {
                            // The pin becomes the login password only after the code validates,
                            // and UpdateUser persists the change.
                            u.LoginPassword = pin;
                            a.UpdateUser(c, p, u, false, null);
                            ret = ApiAction.FormatGoodResponse(server_response.VALIDATE_OTP_PIN_MODE);
                        }
                    }
                    else
                    {
                        WriteTraceRequestError(username, server_response.VALIDATE_OTP_PIN_MODE + ": Error: " + c.GetLastError(), phone, partner);
                        ret = FormatError(server_response.VALIDATE_OTP_PIN_MODE, c.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ex)
                {
                    WriteTraceRequestError(username, server_response.VALIDATE_OTP_PIN_MODE + ": Error: " + ex.Message, phone, partner);
                    ret = FormatError(server_response.VALIDATE_OTP_PIN_MODE, ex.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    // The finally also runs for the returns inside the try, so the connection is
                    // closed on every path once it has been created.
                    c.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                WriteTraceRequestError(username, server_response.VALIDATE_OTP_PIN_MODE + ": Error: " + ex.Message, phone, partner);
                ret = FormatError(server_response.VALIDATE_OTP_PIN_MODE, ex.Message, AuditResultCode.DiagnosticTrace, trace);
            }

            // The final response, whether success or error, is serialized and traced before it is
            // returned.
            WriteTraceResponseJson(username, JObject.FromObject(ret).ToString(), phone, partner);

            return ret;
        }

        /// <summary>
        /// Replaces the pin value with a fixed mask. For example, {"pin":"1234","otp":"9"} is
        /// traced with pin "*****", and a body without "pin" is reformatted unchanged. If the JSON
        /// cannot be parsed, an empty string is returned, so the trace holds no request body at all
        /// rather than an unmasked one.
        /// </summary>
        private static string MaskPin(string requestJson)
        {
            try
            {
                JObject traceJson = JObject.Parse(requestJson);
                if (traceJson["pin"] != null)
                {
                    traceJson["pin"] = "*****";
                }
                return traceJson.ToString();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
