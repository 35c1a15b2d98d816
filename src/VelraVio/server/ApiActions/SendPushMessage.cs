/*
 * Handles an API request that sends a push message to a user by SMS question, app push or voice
 * call. Execute reads and checks fields from the dynamic JSON request, logs the raw request, then
 * opens a database connection, verifies that the partner's login holds the permission matching the
 * chosen delivery method, and asks AuthServerApi to send the message. Outcomes reached after the
 * request is logged become either an error object or a PushMessageResponse carrying a QR code URL.
 * That result is serialized and traced before it is returned. Validation and authorization
 * failures return early and skip the response trace.
 */
using Newtonsoft.Json.Linq;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using System;
using VelraVio.server.Models;

namespace VelraVio.server.ApiActions
{
    public class SendPushMessage : ApiAction, IApiAction
    {
        /// <summary>
        /// Selects this action when the request type equals the send-push-message constant,
        /// ignoring case.
        /// </summary>
        public bool Applies(string type)
        {
            return (type.Equals(Fido.server_response.SEND_PUSH_MESSAGE, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns either the object built by FormatError or a PushMessageResponse; the caller
        /// decides how to serialize it.
        /// </summary>
        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            object result;
            // These defaults ("account" and "Login") are sent unless the request supplies
            // authnAccount or authnReason.
            string theAccount = "account";
            string theAction = "Login";
            string alternateAddress = string.Empty;
            string questionText = string.Empty;
            string voiceCallSendMessage = string.Empty;
            // push sms question
            short deliveryMethod = 0;

            // get userName
            username = GetUsername(json, username);
            // The IP data is turned into a string once and reused in every trace call below.
            SyleLioClassLib.Models.IpAddressData ipAddressData = sp.GetIpAddressData();
            var requestIpDataJson = ipAddressData.ToString();

            // must have username as it's required to create request
            if (username.IsNullOrEmpty())
            {
                // The check runs after GetUsername, so a username found in the JSON counts even
                // when the username parameter is empty.
                result = FormatError(Fido.server_response.SEND_PUSH_MESSAGE, "user name is missing in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, Fido.server_response.SEND_PUSH_MESSAGE + ": Bad Request - No Username/psn", requestIpDataJson, partner);
                return result;
            }

            // deliveryMethod: 0 = push sms question, 2 = push app, 4 = push voice
            if ((json["deliveryMethod"] != null))
            {
                // Named aliases are tried first, then a numeric form. For example "PA" gives 2,
                // "4" gives 4, "3" converts but is rejected, and a value that fails to convert
                // lands in the catch with the same error. With no deliveryMethod field the default
                // 0 stays.
                string deliveryMethodString = json["deliveryMethod"].ToString().ToLower();
                if (deliveryMethodString.Equals("pushsmsquestion", StringComparison.OrdinalIgnoreCase) || deliveryMethodString.Equals("pq", StringComparison.OrdinalIgnoreCase))
                {
                    deliveryMethod = 0;
                }
                else if (deliveryMethodString.Equals("pushapp", StringComparison.OrdinalIgnoreCase) || deliveryMethodString.Equals("pa", StringComparison.OrdinalIgnoreCase))
                {
                    deliveryMethod = 2;
                }
                else if (deliveryMethodString.Equals("pushvoice", StringComparison.OrdinalIgnoreCase) || deliveryMethodString.Equals("pv", StringComparison.OrdinalIgnoreCase))
                {
                    deliveryMethod = 4;
                }
                else
                {
                    try
                    {
                        deliveryMethod = deliveryMethodString.ToInt16();
                        if (deliveryMethod != 0 && deliveryMethod != 2 && deliveryMethod != 4)
                        {
                            return FormatError(Fido.server_response.SEND_PUSH_MESSAGE, "deliveryMethod " + deliveryMethodString + " IS INVALID", AuditResultCode.DiagnosticTrace, trace);
                        }
                    }
                    catch (Exception)
                    {
                        return FormatError(Fido.server_response.SEND_PUSH_MESSAGE, "deliveryMethod " + deliveryMethodString + " IS INVALID", AuditResultCode.DiagnosticTrace, trace);
                    }
                }
            }

            // appName
            string appName;
            // Besides the username, appName is the only field whose absence rejects the request.
            if (json["appName"] != null)
            {
                appName = json["appName"].ToString();
            }
            else
            {
                return FormatError(Fido.server_response.SEND_PUSH_MESSAGE, "appName parameter is mandatory and is missing.", AuditResultCode.DiagnosticTrace, trace);
            }

            // printedSerialNumber
            string printedSerialNumber = string.Empty;
            if (json["printedSerialNumber"] != null)
            {
                printedSerialNumber = json["printedSerialNumber"].ToString();
            }

            // authnAccount
            if (json["authnAccount"] != null)
            {
                theAccount = json["authnAccount"].ToString();
            }

            // authnReason
            if (json["authnReason"] != null)
            {
                theAction = json["authnReason"].ToString();
            }

            // relyingPartyUrl
            if (json["relyingPartyUrl"] != null)
            {
                // The relyingPartyUrl value is held as questionText and passed in that position to
                // SendPushMessage.
                questionText = json["relyingPartyUrl"].ToString();
            }

            // voiceCallSendMessage
            if (json["voiceCallSendMessage"] != null)
            {
                voiceCallSendMessage = json["voiceCallSendMessage"].ToString();
            }

            // alternateAddress
            if (json["alternateAddress"] != null)
            {
                alternateAddress = json["alternateAddress"].ToString();
            }

            // templateName
            string templateName = null;
            if (json["templateName"] != null)
            {
                templateName = json["templateName"].ToString();
            }

            try
            {
                // Logging happens before any connection attempt, so a request that later fails to
                // connect or throws is still on record.
                string jsonRaw = json.ToString();

                // log request anyway
                WriteTraceRequestJson(username, jsonRaw, requestIpDataJson, partner);

                // The inner finally closes the connection on success, failure and exception alike.
                // The outer catch also covers exceptions from the request trace or from building
                // the Connection.
                Connection conn = new Connection();
                try
                {
                    // try to connect
                    if (conn.Connect(false))
                    {
                        // open connection
                        conn.OpenConnection();

                        // check credentials
                        AuthServerApi api = new AuthServerApi();
                        // The raw request text is reformatted before being attached to the API
                        // object for the authorization check.
                        api.ApiRequestData = FormatJson(jsonRaw);
                        api.IpAddressData = ipAddressData;
                        // Permission follows the delivery method: 0 keeps
                        // SendPqTransactionPermission, 2 needs SendPushAppTransactionPermission, 4
                        // needs SendPushVoiceTransactionPermission.
                        ApiPermissionsEnum permission = ApiPermissionsEnum.SendPqTransactionPermission;
                        if (deliveryMethod == 2)
                        {
                            permission = ApiPermissionsEnum.SendPushAppTransactionPermission;
                        }
                        else if (deliveryMethod == 4)
                        {
                            permission = ApiPermissionsEnum.SendPushVoiceTransactionPermission;
                        }

                        var role = api.IsApiRequestAuthorized(conn, partner.AuthServerLoginName, partner.AuthServerLoginPassword, permission, AuditAction.SendPushMessage);
                        // A null role means the partner's credentials or permission were refused.
                        // The API error code is mapped through AuditResultCode.Find and returned
                        // directly, without the response trace.
                        if (role == null)
                        {
                            WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", Fido.server_response.SEND_PUSH_MESSAGE, api.ErrorMsg, api.ErrorCode), requestIpDataJson, partner);
                            return FormatError(Fido.server_response.SEND_PUSH_MESSAGE, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace);
                        }

                        // GetRealUserName resolves the username through the open connection before
                        // sending. qrcodeUrl is filled by the call and used only on success.
                        bool success = api.SendPushMessage(conn, role, GetRealUserName(conn, username), printedSerialNumber, deliveryMethod, appName, theAccount, theAction, questionText, voiceCallSendMessage, alternateAddress, out string qrcodeUrl, templateName);
                        // The trace line with the API error message and code is written whether or
                        // not the send succeeded.
                        WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", Fido.server_response.SEND_PUSH_MESSAGE, api.ErrorMsg, api.ErrorCode), requestIpDataJson, partner);
                        // On failure, the API error code is mapped to an audit result code. On
                        // success, the QR code URL is wrapped in the response.
                        result = (!success) ? FormatError(Fido.server_response.SEND_PUSH_MESSAGE, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace) : new PushMessageResponse(qrcodeUrl, Fido.server_response.SEND_PUSH_MESSAGE);
                    }
                    else
                    {
                        // When Connect returns false, the connection's last error becomes both the
                        // trace text and the returned error message.
                        WriteTraceRequestError(username, Fido.server_response.SEND_PUSH_MESSAGE+ ": Error: " + conn.GetLastError(), requestIpDataJson, partner);
                        result = FormatError(Fido.server_response.SEND_PUSH_MESSAGE, conn.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ex)
                {
                    WriteTraceRequestError(username, Fido.server_response.SEND_PUSH_MESSAGE+ ": Error: " + ex.Message, requestIpDataJson, partner);
                    result = FormatError(Fido.server_response.SEND_PUSH_MESSAGE, ex.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    conn.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                // Exceptions raised outside the inner try are reported with the DiagnosticTrace
                // code, like those caught inside it.
                WriteTraceRequestError(username, Fido.server_response.SEND_PUSH_MESSAGE+ ": Error: " + ex.Message, requestIpDataJson, partner);
                result = FormatError(Fido.server_response.SEND_PUSH_MESSAGE, ex.Message, AuditResultCode.DiagnosticTrace, trace);
            }

            // The result, error or success, is converted to a JObject so its JSON text can be
            // written to the response trace.
            var response = ((JObject)JToken.FromObject(result)).ToString();
            WriteTraceResponseJson(username, response, requestIpDataJson, partner);
            return result;
        }
    }
}
