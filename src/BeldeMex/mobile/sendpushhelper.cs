/*
 * Server side of the mobile second-factor step: it sends a one-time code or a push request,
 * answers status polls for a pending push and cancels it, each time returning a JSON string built
 * by the base helper. State between calls lives in the ASP.NET session. SendPushMethod stores a
 * push request id, an in-progress flag and an auth method value. CheckPushStatusMethod reads them
 * and clears them once the push is resolved, and CancelPush and SendOtpMethod clear the id and
 * flag. Each method opens its own database connection and closes and disposes it in finally.
 * Failures are audited with the client IP appended and reported to the page with a failure code.
 */
using System;
using System.Web;
using System.Drawing.Imaging;
using SyleLioClassLib;
using SyleLioClassLib.Models;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Database;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Authentication;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Extensions;
using BeldeMex;
using System.Web.SessionState;

namespace BeldeMex.mobile
{
	public class SendPushHelper : SendAJaxBaseHelper
	{
        /// <summary>
        /// Clearing the two push keys makes the next status poll answer PushExpiredFailure with "No
        /// push in progress".
        /// </summary>
        public string CancelPush(spSession ospSession, HttpContext context)
        {

            Connection conn = new Connection();

            string returnString;
            try
            {
                // The keys are cleared only after the database connects; if the connection fails
                // they stay set, and the failure is audited instead.
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    context.Session["SmsPushQuestionInProgress"] = null;
                    context.Session["SmsPushAuthUserReqId"] = null;
                    AuthServerApi api = new AuthServerApi();
                    api.AdminAuthRequest = true;
                    //===================support TM ip address in audit record start=====================
                    api.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(context);
                    api.ApiKeyName = "PelreZa SAML2 IdP";
                    //===================support TM ip address in audit record end=====================


                    return FormatAjaxResponse(AuditResultCode.Success.Code, "Push has been canceled.");
                }
                else
                {
                    returnString = conn.GetLastError();
                    //===================support TM ip address in audit record start=====================
                    returnString = AppendIpAddress(context, returnString);
                    //===================support TM ip address in audit record end=====================
                    WriteAuditRecord(conn, ospSession.CurrentUser, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Warning, AuditAction.AdminLogin.Id, returnString);

                    return FormatAjaxResponse(AuditResultCode.PartnerLoginFailed.Code, "Push failed. See log for more info.");
                }
            }
            catch (Exception e1)
            {
                // The exception text goes only to the audit record; the page gets the same generic
                // failure text as a connection failure.
                returnString = FormatAjaxResponse(AuditResultCode.PartnerLoginFailed.Code, "Push failed. See log for more info.");

                string sMessage = e1.Message;
                //===================support TM ip address in audit record start=====================
                sMessage = AppendIpAddress(context, sMessage);
                //===================support TM ip address in audit record end=====================
                WriteAuditRecord(conn, ospSession.CurrentUser, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Warning, AuditAction.AdminLogin.Id, sMessage);
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }
            // Only the catch path gets here; the other branches return from inside the try, and
            // finally still closes the connection.
            return returnString;
        }

        /// <summary>
        /// Answers each status poll for a push sent by SendPushMethod. Success marks the session as
        /// OTP-validated and tells the page where to go next. A push not yet answered keeps its
        /// session keys. Any other outcome clears them.
        /// </summary>
        public string CheckPushStatusMethod(spSession ospSession, HttpContext context)
        {

            int newAuthCode = 0;
            InterfacePartnerUser interfacePartnerUser = new InterfacePartnerUser();

            // By default, auth is expired. 
            AuditResultCode otpResponse = AuditResultCode.PushExpiredFailure;
            // This reply is used as it stands when either push key is missing from the session.
            string sresult = FormatAjaxPushStatusResponse(otpResponse.Code, "No push in progress");
            
            if (null != context.Session["SmsPushAuthUserReqId"] && null != context.Session["SmsPushQuestionInProgress"])
            {
                Connection conn = new Connection();

                try
                {

                    if (conn.Connect(false))
                    {

                        conn.OpenConnection();

                        // The stored push request id is checked in place of a typed code;
                        // otpResponse and newAuthCode are passed by ref and set by the call, so
                        // otpResponse holds the reason when it returns false.
                        if (interfacePartnerUser.ValidatePartnerUserOtp(conn, ospSession.CurrentUser, (string)context.Session["SmsPushAuthUserReqId"], false, true, SyleLioIpAddressUtility.GetIPAddress(context), ref otpResponse, ref newAuthCode))
                        {
                            string sMsgLoginSuccess = GetSystemMessage("frmTitleEnterOTP_aspxMsgLoginOK");
                            //===================support TM ip address in audit record start=====================
                            sMsgLoginSuccess = AppendIpAddress(context, sMsgLoginSuccess);
                            //===================support TM ip address in audit record end=====================
                            WriteAuditRecord(conn, ospSession.CurrentUser, AuditResultCode.Success.Code, AuditSeverity.Informational, AuditAction.AdminLogin.Id, sMsgLoginSuccess);
                            // Records the auth method stored at send time, or "mfa" when none was
                            // stored, and then clears all push keys so a repeated poll cannot run
                            // the success path again.
                            ospSession.OtpValidated = true;
                            string pushAmr = context.Session["SmsPushAuthAmr"] as string;
                            SsoUtil.RecordAuthMethod(context.Session, pushAmr.IsNullOrEmpty() ? "mfa" : pushAmr);
                            context.Session["2famode"] = null;
                            context.Session["SmsPushAuthUserReqId"] = null;
                            context.Session["SmsPushQuestionInProgress"] = null;
                            context.Session["SmsPushAuthAmr"] = null;

                            //unlikely to be set here in the IdP but who knows
                            int action = (int)SyleLioConstants.SyleLioAuthActions.DefaultAuthAction;
                            string argument = string.Empty;
                            string returnUrl = "default.aspx";
                            // A pending SAMLRequest sends the page to post it, with the request as
                            // payload. Otherwise the page redirects to ReturnURL, and when there
                            // is none it falls back to the default action with ReturnURL set to
                            // "default.aspx". Either way the URL is passed through
                            // GetSafeLocalReturnUrl with "~/default.aspx" as fallback.
                            if (null != context.Session["SAMLRequest"]) 
                            {
                                action = (int)SyleLioConstants.SyleLioAuthActions.PostSamlResponseToIdp;
                                argument = (string)context.Session["SAMLRequest"];
                                returnUrl = ssoWebUtil.GetSafeLocalReturnUrl(context.Session["ReturnURL"] as string, "~/default.aspx");
                                SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx: context.Session[SAMLRequest] != null");
                            }
                            else
                            {
                                action = (int)SyleLioConstants.SyleLioAuthActions.RedirectToUrl;//tell javascript to redirect
                                if (null == context.Session["ReturnURL"])
                                {
                                    SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx: context.Session[ReturnURL] == null");
                                    action = (int)SyleLioConstants.SyleLioAuthActions.DefaultAuthAction;
                                    context.Session["ReturnURL"] = "default.aspx";
                                }
                                returnUrl = ssoWebUtil.GetSafeLocalReturnUrl(context.Session["ReturnURL"] as string, "~/default.aspx");
                            }
                            // The page cannot resolve an app-relative path, so "~/default.aspx"
                            // becomes "/default.aspx".
                            if(returnUrl[0] == '~') 
                            {
                                SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx: killing leading tilde in " + returnUrl);
                                returnUrl = returnUrl.Remove(0,1);
                            }
                            SsoUtil.WriteDiagnosticTrace(string.Format("SSOLogin.aspx: url={0} action={1} payload={2}", returnUrl, action, argument));

                            // Returns before the key clearing at the end of the method; those keys
                            // were already cleared above.
                            return FormatAjaxPushStatusResponse(AuditResultCode.Success.Code, sresult, action, returnUrl, argument);
                        }
                        else
                        {
                            // Maps the validation result to the page reply. Too-early gets an
                            // empty message so the page keeps waiting. Expired or canceled asks
                            // the user to resend. Anything else passes its own code on with a
                            // contact-administrator message.
                            if (otpResponse == AuditResultCode.PushBadTooEarly)
                            {
                                //don't send error because push request is probably just taking a while
                                sresult = FormatAjaxPushStatusResponse(AuditResultCode.PushBadTooEarly.Code, "");
                            }
                            else if(otpResponse == AuditResultCode.PushExpiredFailure)
                            {
                                sresult = FormatAjaxPushStatusResponse(AuditResultCode.PushExpiredFailure.Code, "Push authentication expired or was canceled. Try sending again.");
                            }
                            else
                            {
                                sresult = FormatAjaxPushStatusResponse(otpResponse.Code, "Push authentication failed. Contact your administrator.");
                            }
                            // Only a push not answered yet keeps its session keys for the next
                            // poll; any other failure falls through to clear them below.
                            if (otpResponse == AuditResultCode.PushBadTooEarly)
                            {
                                return sresult;
                            }
                        }
                    }
                    else
                    {
                        // A connection failure is audited with the IP appended, and the reply
                        // carries the connection's last error as its message.
                        sresult = conn.GetLastError();
                        //===================support TM ip address in audit record start=====================
                        sresult = AppendIpAddress(context, sresult);
                        //===================support TM ip address in audit record end=====================
                        WriteAuditRecord(conn, ospSession.CurrentUser, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Warning, AuditAction.AdminLogin.Id, sresult);

                        sresult = FormatAjaxPushStatusResponse(AuditResultCode.PartnerLoginFailed.Code, conn.GetLastError());
                    }
                }
                catch (Exception e1)
                {
                    string sMessage = e1.Message;
                    //===================support TM ip address in audit record start=====================
                    sMessage = AppendIpAddress(context, sMessage);
                    //===================support TM ip address in audit record end=====================
                    WriteAuditRecord(conn, ospSession.CurrentUser, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Warning, AuditAction.AdminLogin.Id, sMessage);

                    sresult = FormatAjaxPushStatusResponse(AuditResultCode.PartnerLoginFailed.Code, conn.GetLastError());
                }
                finally
                {
                    conn.CloseConnection();
                    conn.Dispose();
                }
            }
            // Reached by every outcome except success and too-early, so after a failure or expiry
            // the next poll finds no push in progress.
            context.Session["SmsPushAuthUserReqId"] = null;
            context.Session["SmsPushQuestionInProgress"] = null;

            return sresult;
        }

        /// <summary>
        /// Clears the push keys first so a poll still running from an earlier push stops getting
        /// push results. It then looks up the user's partner and sends a code by the given delivery
        /// method. A failed send, a missing partner and a connection failure all reply with
        /// SendOTPExpired and the same failure message.
        /// </summary>
        public string SendOtpMethod(short deliveryMethod, spSession ospSession, HttpContext context)
        {
            string returnString = string.Empty;

            //clear PUSH SESSION
            context.Session["SmsPushQuestionInProgress"] = null;
            context.Session["SmsPushAuthUserReqId"] = null;

            InterfacePartner ip = new InterfacePartner();
            Connection conn = new Connection();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    TablePartner tPartner = ip.GetPartner(conn, ospSession.CurrentUser.PartnerId);

                    if (tPartner != null)
                    {
                        AuthServerApi api = new AuthServerApi();
                        api.AdminAuthRequest = true;
                        //===================support TM ip address in audit record start=====================
                        api.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(context);
                        api.ApiKeyName = "PelreZa SAML2 IdP";
                        //===================support TM ip address in audit record end=====================

                        if (!api.SendOtp(conn, tPartner, ospSession.CurrentUser.LoginName, string.Empty, string.Empty, deliveryMethod))
                            returnString = FormatAjaxResponse(AuditResultCode.SendOTPExpired.Code, GetSystemMessage("frmTitleEnterOPT_aspxMsgSendOTPFailed"));
                        else
                            returnString = FormatAjaxResponse(AuditResultCode.Success.Code, GetSystemMessage("frmTitleEnterOTP_aspxMsgSendOTPSend"));
                    }
                    else
                    {
						returnString = FormatAjaxResponse(AuditResultCode.SendOTPExpired.Code, GetSystemMessage("frmTitleEnterOPT_aspxMsgSendOTPFailed"));
                    }
                }
                else
                {
                    string sMessage;
					returnString = FormatAjaxResponse(AuditResultCode.SendOTPExpired.Code, GetSystemMessage("frmTitleEnterOPT_aspxMsgSendOTPFailed"));
                    // Unlike the other connection failures in this class, this one is audited with
                    // the LoginFailed action.
                    sMessage = conn.GetLastError();
                    //===================support TM ip address in audit record start=====================
                    sMessage = AppendIpAddress(context, sMessage);
                    //===================support TM ip address in audit record end=====================
                    WriteAuditRecord(conn, ospSession.CurrentUser, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Warning, AuditAction.LoginFailed.Id, sMessage);
                }
            }
            catch (Exception e1)
            {
                string sMessage = e1.Message;
				// Here the exception text is appended to the failure message the page sees, and
				// the audit record gets the whole JSON reply with the IP appended.
				returnString = FormatAjaxResponse(AuditResultCode.SendOTPExpired.Code, GetSystemMessage("frmTitleEnterOPT_aspxMsgSendOTPFailed") + sMessage);
                //===================support TM ip address in audit record start=====================
                sMessage = AppendIpAddress(context, returnString);
                //===================support TM ip address in audit record end=====================
                WriteAuditRecord(conn, ospSession.CurrentUser, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Warning, AuditAction.AdminLogin.Id, sMessage);
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }

            return returnString;

        }
        /// <summary>
        /// Sends a push request for the current user. For delivery methods that wait for an answer
        /// on the device, it stores the request id, the in-progress flag and the auth method value
        /// in the session for CheckPushStatusMethod. Failures are audited and returned with
        /// PartnerLoginFailed.
        /// </summary>
        public string SendPushMethod(short deliveryMethod, spSession ospSession, HttpContext context)
        {
            InterfacePartner ip = new InterfacePartner();
            Connection conn = new Connection();

            string returnString = string.Empty;
            try
            {
                if (conn.Connect(false))
                {
                    string errMsg;
                    conn.OpenConnection();
                    TablePartner tPartner = ip.GetPartner(conn, ospSession.CurrentUser.PartnerId);

                    if (tPartner == null)
                    {
                        // A missing partner is audited and then sent back to the page with "
                        // tPartner=null" and the IP in the message.
                        returnString = GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushQuestionFailed") + " tPartner=null";
                        //===================support TM ip address in audit record start=====================
                        returnString = AppendIpAddress(context, returnString);
                        //===================support TM ip address in audit record end=====================
                        WriteAuditRecord(conn, ospSession.CurrentUser, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Warning, AuditAction.AdminLogin.Id, returnString);
                        return FormatAjaxResponse(AuditResultCode.PartnerLoginFailed.Code, returnString);
                    }
                    else
                    {
                        string message = "SP Admin Portal";
                        string returnUrl = "";
                        // The label shown with the push defaults to "SP Admin Portal" unless
                        // Server.PushAccountName is set. The return URL stays empty unless
                        // Server.PushRelyingPartyAppAuthURL is set; a setting "X" with partner id
                        // 42 gives "X?Id=42".
                        string pushAccount = SyleLioConfiguration.GetAppSetting("Server.PushAccountName");
                        if (!pushAccount.IsNullOrEmpty())
                        {
                            message = pushAccount;
                        }
                        string pushReturnUrl = SyleLioConfiguration.GetAppSetting("Server.PushRelyingPartyAppAuthURL");
                        if (!pushReturnUrl.IsNullOrEmpty())
                        {
                            returnUrl = pushReturnUrl + "?Id=" + tPartner.Id;
                        }

                        AuthServerApi api = new AuthServerApi();
                        api.AdminAuthRequest = true;

                        //===================support TM ip address in audit record start=====================
                        api.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(context);
                        // This call identifies itself with a different API key name from the other
                        // calls in this class.
                        api.ApiKeyName = "PelreZa SAML2 IdP Mobile";
                        //===================support TM ip address in audit record end=====================

                        string pushAuthReqId;

						// send push
                        if (api.SendPushMessage(conn, tPartner, ospSession.CurrentUser.LoginName, string.Empty, deliveryMethod, message, ospSession.CurrentUser.LoginName, "Login", returnUrl, string.Empty, string.Empty, out pushAuthReqId))
                        {
                            // These three delivery methods need an answer on the device, so the
                            // request id and flag are stored for polling. Any other method replies
                            // with a message and clears the flag, so a status poll for it reports
                            // no push in progress.
                            switch (deliveryMethod)
                            {
                                case SyleLioConstants.kSURPASSID_DELIVERY_PUSH_CONFIRM_WITH_CHALLENGE_MESSAGE:
                                case SyleLioConstants.kSURPASSID_DELIVERY_SMS_OPTIONAL:
                                case SyleLioConstants.kSURPASSID_DELIVERY_PUSH_APP_OPTIONAL:
                                    returnString = GetSystemMessage("frmTitleEnterOTP_aspxMsgSendPushQuestion");
                                    context.Session["SmsPushQuestionInProgress"] = true;
                                    context.Session["SmsPushAuthUserReqId"] = pushAuthReqId;

                                    // Capture TOTP / OOB for AAL3 classification.
                                    var pushDevice = new InterfaceDevice().FindDeviceByDeviceType(conn, ospSession.CurrentUser.Id, (int)DeviceTypesEnum.TotpApp);
                                    // The value is worked out from the user's TotpApp device
                                    // usage, or null when no such device is found, together with
                                    // the delivery method. CheckPushStatusMethod reads it on
                                    // success.
                                    context.Session["SmsPushAuthAmr"] = SamlAuthContextMapper.ResolveChannelAmr(
                                        DeviceTypesEnum.TotpApp,
                                        pushDevice?.MobileUsage,
                                        (SendPushMessageDeliveryMethod)deliveryMethod);

                                    returnString = FormatAjaxResponse(AuditResultCode.Success.Code,
                                        "Waiting for you to authenticate on your mobile....");
                                    break;
                                default:
                                    returnString = FormatAjaxResponse(AuditResultCode.Success.Code,
										GetSystemMessage("frmTitleEnterOTP_aspxMsgPushOtp"));
                                    context.Session["SmsPushQuestionInProgress"] = null;
                                    break;
                            }
                        }
                        else
                        {
                            // When the user has no push token, the API's own message is shown and
                            // audited as it is. Otherwise a fixed message chosen by delivery
                            // method is shown, and the API's error text is added only to the audit
                            // text.
                            if (api.ErrorCode != AuditResultCode.NoPushTokenForUser)
                            {
                                returnString = (deliveryMethod == SyleLioConstants.kSURPASSID_DELIVERY_PUSH_CONFIRM_WITH_CHALLENGE_MESSAGE) ?
									GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushQuestionFailed") :
									GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushApp");
                                errMsg = returnString;
                                errMsg += api.ErrorMsg;
                            }
                            else
                            {
                                errMsg = api.ErrorMsg;
                                returnString = api.ErrorMsg;
                            }

                            //===================support TM ip address in audit record start=====================
                            errMsg = AppendIpAddress(context, errMsg);
                            //===================support TM ip address in audit record end=====================
                            WriteAuditRecord(conn, ospSession.CurrentUser, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Warning, AuditAction.AdminLogin.Id, errMsg);
                            returnString = FormatAjaxResponse(AuditResultCode.PartnerLoginFailed.Code, returnString);
                        }
                    }
                }
                else
                {
                    string sMessage = conn.GetLastError();
                    //===================support TM ip address in audit record start=====================
                    sMessage = AppendIpAddress(context, sMessage);
                    //===================support TM ip address in audit record end=====================
                    WriteAuditRecord(conn, ospSession.CurrentUser, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Warning, AuditAction.AdminLogin.Id, sMessage);
                    // The connection's last error is read twice: once for the audit text with the
                    // IP, and once, without it, for the reply.
                    returnString = FormatAjaxResponse(AuditResultCode.PartnerLoginFailed.Code, conn.GetLastError());
                }
            }
            catch (Exception e1)
            {
                string sMessage = e1.Message;
				// The exception text is not shown to the page; it goes only to the audit record,
				// with the IP appended.
				returnString = (deliveryMethod == SyleLioConstants.kSURPASSID_DELIVERY_PUSH_CONFIRM_WITH_CHALLENGE_MESSAGE)
					? GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushQuestionFailed")
					: GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushFailed");
                returnString = FormatAjaxResponse(AuditResultCode.PartnerLoginFailed.Code, returnString);

                //===================support TM ip address in audit record start=====================
                sMessage = AppendIpAddress(context, sMessage);
                //===================support TM ip address in audit record end=====================
                WriteAuditRecord(conn, ospSession.CurrentUser, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Warning, AuditAction.AdminLogin.Id, sMessage);
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }

            return returnString;
        }
	}
}
