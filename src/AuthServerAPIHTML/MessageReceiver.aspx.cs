/*
 * Receives inbound replies to pending approval requests and answers them over HTTP. A JSON body
 * goes to the FIDO tap-auth path, which looks up the partner by the Id query value, checks the
 * request type and returns a JSON result. Any other body is treated as a Twilio SMS or voice-call
 * webhook. That path identifies the partner user, verifies the signature and account, and reads
 * the pending request from the user's SMSEmail, PushToken and PushTokenType fields. An accepted
 * reply extends the stored deadline and clears only the push token, while most rejections after
 * the partner is found clear all pending fields through ClearInternalId.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NebulaRnD.TwilioServer;
using VelraVio;
using VelraVio.Fido;
using SyleLioClassLib;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Services.Notification;
using SyleLioClassLib.Services.Notification.Models;
using SyleLioClassLib.Utility;
using System;
using System.IO;
using System.Linq;

namespace AuthServerAPIHTML
{
    public partial class MessageReceiver : spCommonPage
    {
        /// <summary>
        /// Set again on every page load from Server.IvrSmsTrace; when true, extra trace entries are
        /// written to the audit log.
        /// </summary>
        private bool debug;
        protected void Page_Load(object sender, EventArgs e)
        {
            debug = SyleLioConfiguration.GetConfigParameterBool("Server.IvrSmsTrace", false);

            // Any content type containing "json" takes the FIDO path, which writes its own JSON
            // response; everything else is answered with the XML built by ProcessRequest.
            if (Request.ContentType.Contains("json")) //FIDO server only
            {
                ProcessRequestTapAuthRequest();
            }
            else
            {
                Response response = ProcessRequest();
                // A null result means the request was rejected or ignored, so nothing is written.
                // An empty Response returned after an exception in ProcessRequest is still
                // written.
                if (response != null)
                {
                    // Respond runs before Xml is read, and Clear drops any page output so the body
                    // holds only this XML.
                    response.Respond();
                    Response.Clear();
                    Response.ContentType = "text/xml";
                    Response.Write(response.Xml);
                }
            }
        }

        /// <summary>
        /// Ends the user's pending request by nulling the deadline held in SMSEmail, the token, its
        /// type and the challenge, then saving them with UpdatePushRequestInfo. Once cleared, this
        /// page can no longer approve the request, because approval needs a non-empty PushToken.
        /// </summary>
        private void ClearInternalId(Connection conn, TablePartnerUser partnerUser)
        {
            partnerUser.SMSEmail = null;
            partnerUser.PushToken = null;
            partnerUser.PushTokenType = null;
            partnerUser.PushChallenge = null;
            partnerUser.UpdatePushRequestInfo(conn);
        }

        /// <summary>
        /// Wraps a type, message and result code in a server_response so callers can serialize it
        /// with JToken.FromObject.
        /// </summary>
        private object FormatError(string type, string msg, short rc)
        {
            return new server_response(type, msg, rc);
        }

        /// <summary>
        /// Builds the reply to the caller. SMS replies get a fixed text per outcome, and canceled
        /// and any unlisted code share the denial text. For a voice call, the reply is a spoken
        /// script rendered from the partner's effective VoiceCall template.
        /// </summary>
        private Response GetReponseMessage(Connection conn, TablePartner partner, TablePartnerUser partnerUser, TablePartnerSettings partnerSettings, ResponseCodesEnum responseCodes, bool requestSourceSms)
        {
            Response response = new Response();
            if (requestSourceSms)
            {
                switch (responseCodes)
                {
                    case ResponseCodesEnum.PushRequestApproved:
                        response.AddSms("Your request for access has been granted.");
                        break;
                    case ResponseCodesEnum.PushRequestDeclined:
                        response.AddSms("Your request to deny access has been completed.");
                        break;
                    case ResponseCodesEnum.PushRequestCanceled:
                    default:
                        response.AddSms("Access has been denied.");
                        break;
                }
                return response;
            }

            // Voice call — look for voice templates
            var templateService = new NotificationTemplateService();
            // Stays null when the partner has no effective template, and that null is what Say
            // receives.
            string voiceScript = null;

            // Declined and canceled both map to the reject template, so the caller hears the same
            // script for either.
            var templateType = responseCodes == ResponseCodesEnum.PushRequestApproved
                ? NotificationTemplateEnum.NOTIFICATION_IVR_APPROVED
                : NotificationTemplateEnum.NOTIFICATION_IVR_REJECT;

            var template = templateService.GetEffectiveTemplate(conn, partner.Id, templateType, NotificationTransportEnum.VoiceCall);
            if (template != null)
            {
                // Date and time come from the local server clock at render time, as year-month-day
                // and 24-hour time. Missing support or server settings become empty strings rather
                // than null.
                var placeholders = new PlaceholderBuilder
                {
                    User = partnerUser,
                    Tenant = partner,
                    CurrentDate = System.DateTime.Now.ToString("yyyy-MM-dd"),
                    CurrentTime = System.DateTime.Now.ToString("HH:mm:ss"),
                    SupportEmail = SyleLioConfiguration.SupportToEmailAddress ?? "",
                    SupportPhone = SyleLioConfiguration.SupportContactPhoneNumber ?? "",
                    ServerUrl = SyleLioConfiguration.AuthorizationServerUrl ?? ""
                }.ToDictionary();

                voiceScript = templateService.RenderTemplate(template, placeholders);
            }

            response.Say(voiceScript);
            return response;
        }

        /// <summary>
        /// Validates a Twilio webhook and applies the user's reply to their pending request. Digits
        /// in the query mark a voice call, otherwise Body marks an SMS. Returns null, so nothing is
        /// sent back, for missing parameters, unknown users, failed checks or an exception.
        /// Otherwise it returns the outcome message from GetReponseMessage.
        /// </summary>
        private Response ProcessIvrRequest(Connection conn)
        {
            // Declared outside the try so the final catch can log the sender number; it stays
            // empty for voice calls.
            string recipNum = string.Empty;
            var requestSourceSms = false;
            string keyPressed = string.Empty;
            try
            {
                string body;
                // Digits take priority, so a request carrying both Digits and Body is handled as a
                // voice call.
                string digits = Request.QueryString["Digits"];
                if (digits.IsNullOrEmpty())
                {
                    body = Request.QueryString["Body"];
                    if (body.IsNullOrEmpty())
                    {
                        WriteLogMessage(-1, -1, AuditAction.ReceiveSmsReply, AuditResultCode.SMSReceiveFailure, AuditSeverity.error, "Body & Digits missing:" + Request.Url.Query);
                        return null;
                    }
                    body = body.Trim();
                    requestSourceSms = true;
                }
                else
                {
                    if (debug)
                    {
                        WriteLogMessage(-1, -1, AuditAction.ReceiveSmsReply, AuditResultCode.SMSReceiveFailure, AuditSeverity.debug, "requestSourceSms = false;");
                    }
                    body = digits;
                    // The voice accept key comes from Server.IvrYesKey, defaulting to "#", and is
                    // later compared case-insensitively with the digits entered.
                    keyPressed = SyleLioConfiguration.GetConfigParameter("Server.IvrYesKey", "#");
                }
                string id = string.Empty;
                string dt = string.Empty;
                string sig = string.Empty;
                TablePartnerUser partnerUser;
                if (requestSourceSms)
                {
                    recipNum = Request.QueryString["From"];
                    if (recipNum.IsNullOrEmpty())
                    {
                        WriteLogMessage(-1, -1, AuditAction.ReceiveSmsReply, AuditResultCode.SMSReceiveFailure, AuditSeverity.error, "From missing:" + Request.Url.Query);
                        return null;
                    }
                    // SMS users are found by the sender's number, with -1 as the second argument.
                    // An unknown number returns null to Twilio without any reply.
                    partnerUser = (new InterfacePartnerUser()).FindPartnerUserByMobileNumberInternalIdNotNull(conn, -1, recipNum);

                    if (partnerUser == null)
                    {
                        WriteLogMessage(-1, -1, AuditAction.ReceiveSmsReply, AuditResultCode.SMSReceiveFailure, AuditSeverity.error, "id " + recipNum + " not found");
                        return null; // Silent ignore for unknown numbers — handles stray messages like STOP replies, wrong numbers, etc.
                    }
                }
                else
                {
                    // Voice calls carry the user reference in id, plus a signature sig over a
                    // timestamp dt. All three are required before verification.
                    id = Request.QueryString["id"];
                    if (id.IsNullOrEmpty())
                    {
                        WriteLogMessage(-1, -1, AuditAction.ReceiveSmsReply, AuditResultCode.SMSReceiveFailure, AuditSeverity.error, "id missing:" + Request.Url.Query);
                        return null;
                    }
                    partnerUser = (new InterfacePartnerUser()).FindPartnerUserByIv(conn, id);

                    if (partnerUser == null)
                    {
                        WriteLogMessage(-1, -1, AuditAction.ReceiveSmsReply, AuditResultCode.SMSReceiveFailure, AuditSeverity.error, "id= " + id + " exception id not found");
                        return null;
                    }

                    if (debug)
                    {
                        WriteLogMessage(-1, -1, AuditAction.ReceiveSmsReply, AuditResultCode.SMSReceiveFailure, AuditSeverity.error, $"found id= {id} for PartnerUser.Id {partnerUser.Id} name {partnerUser.LoginName}");
                    }

                    sig = Request.QueryString["sig"];
                    if (sig.IsNullOrEmpty())
                    {
                        WriteLogMessage(-1, -1, AuditAction.ReceiveSmsReply, AuditResultCode.SMSReceiveFailure, AuditSeverity.error, "sig missing:" + Request.Url.Query);
                        return null;
                    }

                    dt = Request.QueryString["dt"];
                    if (dt.IsNullOrEmpty())
                    {
                        WriteLogMessage(-1, -1, AuditAction.ReceiveSmsReply, AuditResultCode.SMSReceiveFailure, AuditSeverity.error, "dt missing:" + Request.Url.Query);
                        return null;
                    }
                }

                InterfacePartner interfacePartner = new InterfacePartner();
                // The partner supplies both the signing material for the checks below and the
                // Twilio account the request must name.
                TablePartner partner = interfacePartner.GetPartner(conn, partnerUser.PartnerId);
                if (partner == null)
                {
                    WriteLogMessage(-1, -1, AuditAction.ReceiveSmsReply, AuditResultCode.SMSReceiveFailure, AuditSeverity.error, $"partner {partnerUser.PartnerId} not found");
                    // A user whose partner is missing has the pending request cleared. The
                    // signature failures below, by contrast, return without touching stored state.
                    ClearInternalId(conn, partnerUser);
                    return null;
                }
                if (!requestSourceSms)
                {
                    // dt arrives URL-safe base64 encoded and is decoded before being checked with
                    // id and sig against the partner.
                    if (!Util.VerifySmsSignature(id, partner, dt.FromUrlBase64(), sig))
                    {
                        WriteLogMessage(-1, -1, AuditAction.ReceiveSmsReply, AuditResultCode.SMSReceiveFailure, AuditSeverity.error, $"id= {id} partnerid = {partnerUser.Id} sig= {sig} dt= {dt} exception {"invalid signature"}");
                        return null;
                    }
                }
                else
                {
                    // Twilio signs the SMS reply webhook (its URL and form) with the account's auth token
                    if (!new Twilio.Security.RequestValidator(partner.SMSGatewayPassword).Validate(Request.Url.AbsoluteUri, Request.Form, Request.Headers["X-Twilio-Signature"]))
                    {
                        WriteLogMessage(-1, -1, AuditAction.ReceiveSmsReply, AuditResultCode.SMSReceiveFailure, AuditSeverity.error, $"From= {recipNum} partneruserid = {partnerUser.Id} exception invalid signature");
                        return null;
                    }
                }

                // Both SMS and voice requests must name the partner's Twilio account. AccountSid
                // must equal SMSGatewayUsername exactly, with case-sensitive ordinal comparison,
                // and an unset username or a mismatch clears the pending request.
                string accountSid = Request.QueryString["AccountSid"];
                if (accountSid.IsNullOrEmpty())
                {
                    WriteLogMessage(-1, -1, AuditAction.ReceiveSmsReply, AuditResultCode.SMSReceiveFailure, AuditSeverity.error, "AccountSid:" + Request.Url.Query);
                    return null;
                }

                if (partner.SMSGatewayUsername.IsNullOrEmpty())
                {
                    WriteLogMessage(-1, -1, AuditAction.ReceiveSmsReply, AuditResultCode.SMSReceiveFailure, AuditSeverity.error, "Account SMS_Gateway_User_Name not set");
                    ClearInternalId(conn, partnerUser);
                    return null;
                }

                if (!accountSid.Equals(partner.SMSGatewayUsername))
                {
                    WriteLogMessage(-1, -1, AuditAction.ReceiveSmsReply, AuditResultCode.SMSReceiveFailure, AuditSeverity.error, "accountSid " + accountSid + " does not match");
                    ClearInternalId(conn, partnerUser);
                    return null;
                }

                InterfacePartnerSettings interfacePartnerSettings = new InterfacePartnerSettings();
                TablePartnerSettings partnerSettings = interfacePartnerSettings.FindPartnerSettingsByPartnerId(conn, partner.Id);
                if (partnerSettings == null)
                {
                    WriteLogMessage(-1, -1, AuditAction.ReceiveSmsReply, AuditResultCode.SMSReceiveFailure, AuditSeverity.error, $"partnersettings {partner.Id} not found");
                    ClearInternalId(conn, partnerUser);
                    return null;
                }
                // Without a push token there is nothing to approve, so the caller is told the
                // request was canceled.
                if (partnerUser.PushToken.IsNullOrEmpty())
                {
                    WriteLogMessage(-1, -1, AuditAction.ReceiveSmsReply, AuditResultCode.PushFailure, AuditSeverity.error, "pushToken is not present");
                    ClearInternalId(conn, partnerUser);
                    return this.GetReponseMessage(conn, partner, partnerUser, partnerSettings, ResponseCodesEnum.PushRequestCanceled, requestSourceSms);
                }
                // Only token types 0 and 4 can be answered here. Any other value, including an
                // unconvertible one, falls through to the canceled response at the end.
                int num = partnerUser.PushTokenType.ConvertIdToInt32();
                if (num == 0 || num == 4)
                {
                    DateTime pushLifeTime;
                    try
                    {
                        // SMSEmail holds the request deadline as DateTime.ToBinary text. A value
                        // that cannot be converted throws and is handled by the catch below as
                        // unparseable.
                        pushLifeTime = DateTime.FromBinary(partnerUser.SMSEmail.ToInt64());
                        DateTime now = DateTime.Now;
                        // The deadline is compared with local time, and a reply at or after it
                        // cancels. For a deadline of 10:00:00, a reply at 10:00:00 cancels, while
                        // one at 09:59:59 goes on to the answer check.
                        if (now >= pushLifeTime)
                        {
                            if (debug)
                            {
                                WriteLogMessage(partner.Id, partnerUser.Id, AuditAction.ReceiveSmsReply, AuditResultCode.PushFailure, AuditSeverity.error, $"Push has expired. Push date {pushLifeTime} <= now {now}");
                            }
                            ClearInternalId(conn, partnerUser);
                            return this.GetReponseMessage(conn, partner, partnerUser, partnerSettings, ResponseCodesEnum.PushRequestCanceled, requestSourceSms);
                        }
                    }
                    catch (Exception)
                    {
                        WriteLogMessage(-1, -1, AuditAction.ReceiveSmsReply, AuditResultCode.PushFailure, AuditSeverity.error, "internalid " + partnerUser.SMSEmail + " is not parseable");
                        ClearInternalId(conn, partnerUser);
                        return this.GetReponseMessage(conn, partner, partnerUser, partnerSettings, ResponseCodesEnum.PushRequestCanceled, requestSourceSms);
                    }
                    // Body was already trimmed on the SMS path; this also trims the voice digits.
                    body = body.Trim();
                    if (debug)
                    {
                        WriteLogMessage(-1, -1, AuditAction.ReceiveSmsReply, AuditResultCode.SMSReceiveFailure, AuditSeverity.debug, $"requestSourceSms = {requestSourceSms}, body={body};");
                    }

                    // SMS accepts Y, YES or 1 in any case, and voice accepts only the configured
                    // key. Any other reply, such as N or a blank body, counts as a decline and
                    // clears the request.
                    if ((requestSourceSms && (body.Equals("Y", StringComparison.OrdinalIgnoreCase) || body.Equals("YES", StringComparison.OrdinalIgnoreCase) || body.Equals("1", StringComparison.OrdinalIgnoreCase))) || (!requestSourceSms && body.Equals(keyPressed, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Approval extends the existing deadline, not the current time. With
                        // SMSOTPLifeTimeSeconds unset, the default 300 is added, so a deadline of
                        // 10:00:00 becomes 10:05:00.
                        int otpTimeOutSeconds = 300;
                        if (partnerSettings.SMSOTPLifeTimeSeconds.HasValue)
                        {
                            otpTimeOutSeconds = partnerSettings.SMSOTPLifeTimeSeconds.Value;
                        }
                        pushLifeTime = pushLifeTime.AddSeconds(otpTimeOutSeconds);
                        // The new deadline is kept in SMSEmail while PushToken is cleared. A
                        // repeated reply therefore reaches the missing-token branch and is
                        // answered as canceled instead of being approved again.
                        partnerUser.SMSEmail = pushLifeTime.ToBinary().ToString();
                        partnerUser.PushToken = null;
                        partnerUser.UpdatePushRequestInfo(conn);
                        // Logged with Success so WriteLogMessage uses the success system message,
                        // which ignores the empty text.
                        WriteLogMessage(partner.Id, partnerUser.Id, AuditAction.ReceiveSmsReply, AuditResultCode.Success, AuditSeverity.debug, string.Empty);
                        return this.GetReponseMessage(conn, partner, partnerUser, partnerSettings, ResponseCodesEnum.PushRequestApproved, requestSourceSms);
                    }
                    WriteLogMessage(partner.Id, partnerUser.Id, AuditAction.ReceiveSmsReply, AuditResultCode.SMSReceiveFailure, AuditSeverity.error, "user did not accept. Response= " + body);
                    ClearInternalId(conn, partnerUser);
                    return this.GetReponseMessage(conn, partner, partnerUser, partnerSettings, ResponseCodesEnum.PushRequestDeclined, requestSourceSms);
                }
                WriteLogMessage(partner.Id, partnerUser.Id, AuditAction.ReceiveSmsReply, AuditResultCode.PushFailure, AuditSeverity.error, "pushTokenType is invalid " + partnerUser.PushTokenType + " or not present");
                ClearInternalId(conn, partnerUser);
                return this.GetReponseMessage(conn, partner, partnerUser, partnerSettings, ResponseCodesEnum.PushRequestCanceled, requestSourceSms);
            }
            catch (Exception ex)
            {
                // Any unexpected exception is logged with the sender number, which is empty for
                // voice, and yields null, so no reply is sent.
                WriteLogMessage(-1, -1, AuditAction.ReceiveSmsReply, AuditResultCode.SMSReceiveFailure, AuditSeverity.error, "id= " + recipNum + " exception " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Opens a database connection for the webhook path and closes it in finally.
        /// ProcessIvrRequest's result, possibly null, is passed up. The empty Response created up
        /// front is returned only when an exception escapes.
        /// </summary>
        private Response ProcessRequest()
        {
            Connection conn = new Connection();
            Response response = new Response();
            try
            {
                // OpenConnection is called only when Connect succeeds, but processing continues
                // either way.
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                }
                return ProcessIvrRequest(conn);
            }
            catch (Exception ex)
            {
                WriteLogMessage(-1, -1, AuditAction.ReceiveSmsReply, AuditResultCode.SMSReceiveFailure, AuditSeverity.error, ex.Message);
            }
            finally
            {
                conn.CloseConnection();
            }
            return response;
        }

        /// <summary>
        /// Processing FIDO2 Notification server messages.
        /// </summary>
        private void ProcessRequestTapAuthRequest()
        {
            string returnResult = string.Empty;
            Connection conn = new Connection();

            // Id names the partner whose auth server login is used later. Without it, an error
            // with code 9955 is returned before any database work.
            string id = Request.QueryString["Id"];
            if (id.IsNullOrEmpty())
            {
                string msg2 = "Id missing: " + (Request.Url.Query);
                WriteLogMessage(-1, -1, AuditAction.PushAuthValidation, AuditResultCode.PushFailure, AuditSeverity.error, msg2);
                SendErrorBack(msg2);
                return;
            }

            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                }

                StreamReader stream = new StreamReader(Request.InputStream);
                // id is converted to the partner key, and that partner's AuthServerLoginName and
                // AuthServerLoginPassword are later handed to RestApiProcessor.
                int partnerId = id.ToInt32();
                InterfacePartner interfacePartner = new InterfacePartner();
                TablePartner partner = interfacePartner.GetPartner(conn, partnerId);

                if (partner == null)
                {
                    string msg = $"partner {partnerId} not found";
                    WriteLogMessage(-1, -1, AuditAction.PushAuthValidation, AuditResultCode.PushFailure, AuditSeverity.error, msg);
                    SendErrorBack(msg);
                    return;
                }

                // Deserialized without a target type, so inputJson is a dynamic JSON token, and an
                // empty body yields null.
                dynamic inputJson = JsonConvert.DeserializeObject(stream.ReadToEnd());
                if (inputJson == null)
                {
                    // A missing body is answered with code 9999 and the response ends here, so the
                    // shared write at the bottom is skipped.
                    JObject inputJson2 = (JObject)JToken.FromObject(FormatError(server_response.GENERIC, "Invalid Json request", 9999));
                    Response.Clear();
                    Response.ContentType = "application/json; charset=utf-8";
                    Response.Write(inputJson2.ToString());
                    Response.End();
                    return;
                }
                if (inputJson["type"] == null)
                {
                    returnResult = ((JObject)JToken.FromObject(FormatError(server_response.GENERIC, "type missing in request", 9999))).ToString();
                }
                else
                {
                    // The type value is lowercased and must equal
                    // server_response.TAP_AUTH_RESPONSE before the request is passed on; otherwise
                    // a 9999 error names the rejected type.
                    dynamic type = inputJson["type"].ToString().ToLower();
                    if (!type.Equals(server_response.TAP_AUTH_RESPONSE))
                    {
                        returnResult = ((JObject)JToken.FromObject(FormatError(server_response.GENERIC, $"type {type} is invalid request", 9999))).ToString();
                    }
                    else
                    {
                        // RestApiProcessor produces the JSON reply text from the request, the
                        // partner's auth server credentials and the type, and also receives this
                        // page as an argument.
                        returnResult = RestApiProcessor.ProcessRequest(inputJson, partner.AuthServerLoginName, partner.AuthServerLoginPassword, type, this);
                    }
                }
            }
            catch (Exception ex) // Caller Server error
            {
                // Exceptions become a 9999 error carrying the exception text, written by the
                // common response code below.
                returnResult = ((JObject)JToken.FromObject(FormatError(server_response.GENERIC, ex.Message, 9999))).ToString();
            }
            finally
            {
                conn.CloseConnection();
            }

            // Every outcome that reaches here, success or error, is written as UTF-8 JSON and the
            // response is ended.
            Response.Clear();
            Response.ContentType = "application/json; charset=utf-8";
            Response.Write(returnResult);
            Response.End();
        }

        /// <summary>
        /// Sends a 9955 error for problems found before the JSON body is read, distinct from the
        /// 9999 used for body and processing errors.
        /// </summary>
        private void SendErrorBack(string message)
        {
            JObject jo = (JObject)JToken.FromObject(FormatError(server_response.GENERIC, message, 9955));
            Response.Clear();
            Response.ContentType = "application/json; charset=utf-8";
            Response.Write(jo.ToString());
            Response.End();
        }

        /// <summary>
        /// Records an audit entry for either path. Success uses the success system message, and
        /// every other code uses the failure message with %1 replaced by msg. Debug traces logged
        /// with failure codes therefore also appear under the failure text. Many callers pass -1
        /// for the partner and user ids.
        /// </summary>
        private void WriteLogMessage(int partnerId, int partnerUserId, AuditAction action, AuditResultCode code, AuditSeverity severity, string msg)
        {
            // The caller's IP address, taken from the current HTTP context, is attached to the
            // audit record.
            AuthServerApi authServerApi = new AuthServerApi
            {
                IpAddressData = SyleLioIpAddressUtility.GetIPAddress(Context)
            };
            string message = code == AuditResultCode.Success ? authServerApi.GetSystemMessage("ASAPI_PARTNER_USER_RECEIVE_OTP_SMS_SUCCESS") : authServerApi.GetSystemMessage("ASAPI_PARTNER_USER_RECEIVE_OTP_SMS_FAILED").Replace("%1", msg);

            authServerApi.WriteAuditRecord(action, code, severity, AuditType.ServerFunction, message, partnerId, partnerUserId);
        }
    }
}
