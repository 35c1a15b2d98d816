/*
 * Handles a send-OTP API request. It resolves the username and reads an optional delivery method,
 * alternate address and template name from the request JSON. It then opens a database connection,
 * checks that the partner's credentials hold the permission for the chosen delivery channel, and
 * asks AuthServerApi to send the code. A missing username or an invalid delivery method returns a
 * formatted error before the request JSON is traced or a connection is opened. After the request
 * is traced, the connection is closed in a finally block, and paths reaching the end trace the
 * response JSON before returning it.
 */
using System;
using Newtonsoft.Json.Linq;
using SyleLioClassLib;
using SyleLioClassLib.Database;
using VelraVio.Fido;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Models;

namespace VelraVio.server.ApiActions
{
    /// <summary>
    /// Chosen through Applies by request type; Execute returns either a formatted error object or
    /// the success response built by the base-class formatters.
    /// </summary>
    public class SendOtp : ApiAction, IApiAction
    {
        /// <summary>
        /// Matching ignores case, so a request type differing only in letter case still routes
        /// here.
        /// </summary>
        public bool Applies(string type)
        {
            return type.Equals(server_response.SEND_OTP, StringComparison.OrdinalIgnoreCase);
        }

        public object Execute(
            dynamic json, 
            string username,
            spCommonPage sp, 
            TablePartner partner, 
            bool trace, 
            string serverAppId)
        {
            object result;
            // Filled from alternateAddress and passed to SendOtp in the transaction-confirmation
            // argument position; stays empty when the field is absent.
            string transactionConfirmationText = string.Empty;
            // Never reassigned here, so SendOtp always receives false for this flag.
            bool generateAlphaNumericToken = false;
            // Defaults to 0 (SMS) when the request omits deliveryMethod; the mapping below uses 1
            // for email and 2 for call.
            short deliveryMethod = 0;
            string messageSubject = null;

            // The name may come from the JSON instead of the argument; the emptiness check below
            // applies to whichever results.
            username = GetUsername(json,username);

            // Read once and reused for every trace call and for the AuthServerApi request.
            var ipAddressData = sp.GetIpAddressData();
            var strIpAddress = ipAddressData.ToString();

            if (username.IsNullOrEmpty())
            {
                object resultFormatError2 = FormatError(server_response.SEND_OTP, "user name is missing in request",
                    AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, server_response.SEND_OTP + ": Bad Request - No Username/psn", strIpAddress, partner);
                return resultFormatError2;
            }

            // Update quality of life by making deliveryMethod optional 
            if (json["deliveryMethod"] != null)
            {
                // Lowercased text is compared below, e.g. "E" becomes "e" and maps to 1, while "3"
                // reaches the numeric branch and is rejected.
                string deliveryMethodRaw = json["deliveryMethod"].ToString().ToLower();

                try
                {
                    // Allow deliveryMethod be sent as s/e/c or as sms/email/call
                    // If this input is bad, go down the exception path and format a proper error message
                    if (deliveryMethodRaw.Equals("sms", StringComparison.OrdinalIgnoreCase) || deliveryMethodRaw.Equals("s", StringComparison.OrdinalIgnoreCase))
                    {
                        deliveryMethod = 0;
                    }
                    else if (deliveryMethodRaw.Equals("email", StringComparison.OrdinalIgnoreCase) || deliveryMethodRaw.Equals("e", StringComparison.OrdinalIgnoreCase))
                    {
                        deliveryMethod = 1;
                    }
                    else if (deliveryMethodRaw.Equals("call", StringComparison.OrdinalIgnoreCase) || deliveryMethodRaw.Equals("c", StringComparison.OrdinalIgnoreCase))
                    {
                        deliveryMethod = 2;
                    }
                    else
                    {
                        // Numeric strings such as "1" are accepted directly; if the conversion
                        // throws, the catch returns the same invalid-method error.
                        deliveryMethod = deliveryMethodRaw.ToInt16();

                        if (deliveryMethod != 0 && deliveryMethod != 1 && deliveryMethod != 2)
                        {
                            object resultFormatError = FormatError(server_response.SEND_OTP, "deliveryMethod " + deliveryMethodRaw + " IS INVALID",
                               AuditResultCode.DiagnosticTrace, trace);
                            return resultFormatError;
                        }
                    }

                }
                catch (Exception)
                {
                    object resultFormatError = FormatError(server_response.SEND_OTP, "deliveryMethod " + deliveryMethodRaw + " IS INVALID",
                            AuditResultCode.DiagnosticTrace, trace);
                    return resultFormatError;
                }

            }

            if (json["alternateAddress"] != null)
            {
                transactionConfirmationText = json["alternateAddress"].ToString();
            }

            if (json["templateName"] != null)
            {
                messageSubject = json["templateName"].ToString();
            }

            try
            {
                // Serialized once so the traced request and the ApiRequestData given to
                // AuthServerApi come from the same text.
                string jsonStr = json.ToString();
                WriteTraceRequestJson(username, jsonStr, strIpAddress, partner);

                var conn = new Connection();

                // This inner try makes CloseConnection run on every outcome, including the early
                // return after a failed authorization.
                try
                {

                    if (conn.Connect(false))
                    {
                        conn.OpenConnection();
                        var oClass = new AuthServerApi { ApiRequestData = FormatJson(jsonStr), IpAddressData = ipAddressData };
                        // The partner permission required follows the delivery channel; a value
                        // matching neither enum case below keeps SmsOnly.
                        ApiPermissionsEnum apiPermissions = ApiPermissionsEnum.SmsOnly;

                        if (deliveryMethod == (int)DeliveryMethodEnum.DeliveryEmail)
                        {
                            apiPermissions = ApiPermissionsEnum.EmailOnly;
                        }
                        else if (deliveryMethod == (short)DeliveryMethodEnum.DeliveryPhoneCall)
                        {
                            apiPermissions = ApiPermissionsEnum.CallOnly;
                        }

                        // A null result means authorization failed; oClass then holds the message
                        // and code used for the error below.
                        TablePartner tablePartner = oClass.IsApiRequestAuthorized(conn, partner.AuthServerLoginName, 
                            partner.AuthServerLoginPassword, apiPermissions, AuditAction.SendOTP);

                        if (tablePartner == null)
                        {
                            WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}",
                                server_response.SEND_OTP, oClass.ErrorMsg, oClass.ErrorCode), strIpAddress, partner);
                            return FormatError(server_response.SEND_OTP, oClass.ErrorMsg, AuditResultCode.Find(oClass.ErrorCode.Code), trace);
                        }

                        // The username is resolved through the open connection first; a false
                        // return leaves ErrorMsg and ErrorCode on oClass for the error response.
                        result = (!oClass.SendOtp(conn, tablePartner, GetRealUserName(conn, username), string.Empty, transactionConfirmationText, deliveryMethod, generateAlphaNumericToken, null,
                            messageSubject)
                            ? FormatError(server_response.SEND_OTP, oClass.ErrorMsg, AuditResultCode.Find(oClass.ErrorCode.Code), trace)
                            : FormatGoodResponse(server_response.SEND_OTP));
                    }
                    else
                    {
                        // When Connect fails, the connection's last error is traced and returned
                        // as a diagnostic error.
                        WriteTraceRequestError(username, server_response.SEND_OTP + ": Error: " + conn.GetLastError(), strIpAddress, partner);
                        result = FormatError(server_response.SEND_OTP, conn.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ex)
                {
                    WriteTraceRequestError(username, server_response.SEND_OTP + ": Error: " + ex.Message, strIpAddress, partner);
                    result = FormatError(server_response.SEND_OTP, ex.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    conn.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the connection block, such as while tracing the request
                // or constructing the Connection.
                WriteTraceRequestError(username, server_response.SEND_OTP + ": Error: " + ex.Message, strIpAddress, partner);
                result = FormatError(server_response.SEND_OTP, ex.Message, AuditResultCode.DiagnosticTrace, trace);
            }

            // Converted to a JObject only to trace the response text; the original result object
            // is what gets returned.
            JObject jsonResponse = (JObject)JToken.FromObject(result);
            WriteTraceResponseJson(username, jsonResponse.ToString(), strIpAddress, partner);
            return result;
        }   
    }
}
