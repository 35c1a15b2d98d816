/*
 * Handles the AJAX calls for the second factor of an admin login: sending an OTP, sending a push,
 * polling a push and canceling it. Each method opens its own Connection, looks up the partner or
 * user, calls AuthServerApi or InterfacePartnerUser, writes audit records on failure and returns a
 * string built by the base class's FormatAjaxResponse helpers. The methods share two session keys,
 * "SmsPushAuthUserReqId" and "SmsPushQuestionInProgress". SendPushMethod sets both for delivery
 * methods 0, 2 and 4; CheckPushStatusMethod needs both and clears them when done; CancelPush and
 * SendOtpMethod clear them. So a poll only does work after such a push has been sent.
 */
using System;
using System.Web;
using SyleLioClassLib;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;

namespace VelraVio
{
    public class SendPushHelper :SendAJaxBaseHelper
    {
      
        /// <summary>
        /// Starts from PushExpiredFailure with "No push in progress.", which is returned unchanged
        /// when either session key is missing. The returns inside the try leave both keys in place,
        /// so the client can poll again after a not-yet-answered or failed check. The
        /// connection-failure and exception paths fall through and clear the keys.
        /// </summary>
        public string CheckPushStatusMethod(spSession ospSession, HttpContext context)
        {
            var resultCode = AuditResultCode.PushExpiredFailure;

            var retVal = FormatAjaxResponse(resultCode.Code, "No push in progress.");

             // Both keys are set together only by SendPushMethod, so a push sent with another
             // delivery method is never polled here.
             if (context.Session["SmsPushAuthUserReqId"] != null && 
                 context.Session["SmsPushQuestionInProgress"] != null)
            {
                 Connection dbConn = new Connection();

                try
                {
                    if (dbConn.Connect(false))
                    {
                        dbConn.OpenConnection();

                        var ipAddressData = GetIpAddressData();
                        var responseCode = 0;

                        InterfacePartnerUser interfacePartnerUser = new InterfacePartnerUser();

                        // The stored request id is checked against the current user. resultCode
                        // and responseCode are updated by ref and choose the failure reply below.
                        if (interfacePartnerUser.ValidatePartnerUserOtp(dbConn, ospSession.CurrentUser,(string)context.Session["SmsPushAuthUserReqId"], false, true, ipAddressData, ref resultCode, ref responseCode) == true)
                        {
                            WriteAuditRecord(AuditAction.AdminLogin, AuditResultCode.Success,AuditSeverity.Success, GetSystemMessage("frmTitleEnterOTP_aspxMsgLoginOK"), ospSession.CurrentUser);

                            // Marks the second factor as passed on the session object, then drops
                            // "2famode" and both push keys so later polls get the default reply.
                            ospSession.OtpValidated = true;

                            context.Session["2famode"] = null;
                            context.Session["SmsPushAuthUserReqId"] = null;
                            context.Session["SmsPushQuestionInProgress"] = null;

                            return FormatAjaxResponse(AuditResultCode.Success.Code, AuditResultCode.Success.Name);
                        }
                        else
						{
                            // PushBadTooEarly is the one case whose reply also carries
                            // responseCode, built by FormatPushStatusAjaxResponse with an empty
                            // message.
                            if (resultCode == AuditResultCode.PushBadTooEarly)
							{
                                retVal = FormatPushStatusAjaxResponse(AuditResultCode.PushBadTooEarly.Code, string.Empty, responseCode);
                            }
                            else if (resultCode == AuditResultCode.PushExpiredFailure)
							{
                                retVal = FormatAjaxResponse(AuditResultCode.PushExpiredFailure.Code, "Push authentication expired or was canceled. Try sending again.");
                            }
                            else
                            {
                                // Any other result code is sent back as it is, with a generic
                                // message.
                                retVal = FormatAjaxResponse(resultCode.Code, "Push authentication failed. Contact your administrator.");
                            }

                            return retVal;
                        }
                    }
                    else
                    {
                        // The connection's last error goes both to the audit record and to the
                        // reply; the method then falls through and clears the keys.
                        WriteAuditRecord(AuditAction.AdminLogin, AuditResultCode.PartnerLoginFailed, AuditSeverity.Error, dbConn.GetLastError(), ospSession.CurrentUser);

                        retVal = FormatAjaxResponse(AuditResultCode.PartnerLoginFailed.Code, dbConn.GetLastError());
                    }
                }
                catch (Exception ex)
                {
                    WriteAuditRecord(AuditAction.AdminLogin, AuditResultCode.PartnerLoginFailed,AuditSeverity.Error, ex.Message, ospSession.CurrentUser);

                    // The reply carries the connection's last error, while the audit record gets
                    // the exception message.
                    retVal = FormatAjaxResponse(AuditResultCode.PartnerLoginFailed.Code, dbConn.GetLastError());
                }
                finally
                {
                    dbConn.CloseConnection();
                }
            }

             // Reached with no push pending, after a connection failure or after an exception.
             // Clearing the keys ends the pending push for later polls.
             context.Session["SmsPushAuthUserReqId"] = null;
             context.Session["SmsPushQuestionInProgress"] = null;

            return retVal;
        }


        /// <summary>
        /// Every path returns the same PushFailure reply, "Push has been canceled.", whatever the
        /// lookups or the cancel call do. The two session keys are cleared only when the method
        /// runs to its end, not on the early returns for a missing partner or partner user.
        /// </summary>
        public string CancelPush(spSession ospSession, HttpContext context)
        {
            Connection dbConn = new Connection();

            var retVal = FormatAjaxResponse(AuditResultCode.PushFailure.Code,
                "Push has been canceled.");

	        try
	        {
		        if (dbConn.Connect(false))
		        {
			        dbConn.OpenConnection();

			        InterfacePartner interfacePartner = new InterfacePartner();

					var tPartner = interfacePartner.GetPartner(dbConn, ospSession.CurrentUser.PartnerId);

					if (tPartner == null)
			        {
				        // A missing partner is audited as a warning, and the method returns before
				        // the session keys are cleared.
				        WriteAuditRecord(AuditAction.SendPushMessage, AuditResultCode.PushAutoCanceled,AuditSeverity.Warning, GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushQuestionFailed") + " tPartner=null", ospSession.CurrentUser);
			            return retVal;
			        }

					InterfacePartnerUser interfacePartnerUser = new InterfacePartnerUser();

					var tPartnerUser = interfacePartnerUser.GetPartnerUser(dbConn, ospSession.CurrentUser.Id);

					if (tPartnerUser == null)
					{
						WriteAuditRecord(AuditAction.SendPushMessage, AuditResultCode.PushAutoCanceled, AuditSeverity.Warning, GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushQuestionFailed") + " tPartnerUser=null", tPartnerUser);
						return retVal;
					}

					// As in every AuthServerApi call in this file, the request is flagged as an
					// admin request and carries the caller's IP address data.
					var spApi = new AuthServerApi
					{
						AdminAuthRequest = true,
						IpAddressData = GetIpAddressData()
					};

					// The reply does not depend on the outcome of this call.
					spApi.CancelPushMessageInternal(dbConn, tPartner,  tPartnerUser);
                }
                else
                {
                    WriteAuditRecord(AuditAction.SendPushMessage, AuditResultCode.PartnerLoginFailed, AuditSeverity.Error, dbConn.GetLastError(), ospSession.CurrentUser);
                }
            }
            catch (Exception ex)
            {
                WriteAuditRecord(AuditAction.SendPushMessage, AuditResultCode.PartnerLoginFailed, AuditSeverity.Error, ex.Message, ospSession.CurrentUser);
            }
            finally
            {
                dbConn.CloseConnection();
            }

            context.Session["SmsPushQuestionInProgress"] = null;
            context.Session["SmsPushAuthUserReqId"] = null;

            return retVal;
        }


        /// <summary>
        /// Clears both push keys first, so switching to an OTP ends polling of any pending push
        /// even if the send below fails. deliveryMethod is passed unchanged to SendOtp.
        /// </summary>
        public string SendOtpMethod(short deliveryMethod, spSession ospSession, HttpContext context)
        {
            var retVal = string.Empty;

            context.Session["SmsPushQuestionInProgress"] = null;
            context.Session["SmsPushAuthUserReqId"] = null;

            InterfacePartner interfacePartner = new InterfacePartner();
            Connection dbConn = new Connection();

            try
            { 
                if (dbConn.Connect(false))
                {
                    dbConn.OpenConnection();

                    var tPartner = interfacePartner.GetPartner(dbConn, ospSession.CurrentUser.PartnerId);

                    if ( tPartner != null )
                    {
                        var spApi = new AuthServerApi
                        {
                            AdminAuthRequest = true,
                            IpAddressData = GetIpAddressData()
                        };

                        // Send the OTP 
                        if (spApi.SendOtp(dbConn, tPartner, ospSession.CurrentUser.LoginName, string.Empty, 
                                          string.Empty, deliveryMethod ) == true)
                        {
                            retVal = FormatAjaxResponse(AuditResultCode.Success.Code, GetSystemMessage("frmTitleEnterOTP_aspxMsgSendOTPSend"));
                        }
                        else
                        {
                            // Display the appropriate error message

                            var oErrorCode = spApi.ErrorCode;
                            string retValError; 

                            // These four error codes get the passcode-error message, and any other
                            // code gets the generic send-failed message. Either way the reply
                            // carries spApi.ErrorCode.
                            if (oErrorCode == AuditResultCode.DeviceDisabled ||
                                oErrorCode == AuditResultCode.MaximumFailedOTPRequestsExceeded ||
                                oErrorCode == AuditResultCode.NoDevicesAvailable ||
                                oErrorCode == AuditResultCode.NoDevicesDefined)
                            {
                                retValError = GetSystemMessage("frmTitleEnterOTP_aspxMsgSendPasscodeError");
                            }
                            else
                            {
                                retValError = GetSystemMessage("frmTitleEnterOPT_aspxMsgSendOTPFailed");
                            }

                            retVal = FormatAjaxResponse(oErrorCode.Code, retValError);
                        }
                    }
                    else
                    {
                        // A missing partner and a failed connection both reply SendOTPExpired with
                        // the generic message; only the connection failure is audited.
                        retVal = FormatAjaxResponse(AuditResultCode.SendOTPExpired.Code, GetSystemMessage("frmTitleEnterOPT_aspxMsgSendOTPFailed"));
                    }
                }
                else
                {
                    retVal = FormatAjaxResponse(AuditResultCode.SendOTPExpired.Code, GetSystemMessage("frmTitleEnterOPT_aspxMsgSendOTPFailed"));
                    WriteAuditRecord(AuditAction.SendOTP, AuditResultCode.PartnerLoginFailed, AuditSeverity.Error, dbConn.GetLastError(), ospSession.CurrentUser);
                }
            }
            catch (Exception ex)
            {
                // The exception message is appended directly to the user-facing message.
                retVal = FormatAjaxResponse(AuditResultCode.SendOTPExpired.Code, GetSystemMessage("frmTitleEnterOPT_aspxMsgSendOTPFailed") + ex.Message);
                WriteAuditRecord(AuditAction.SendOTP, AuditResultCode.PartnerLoginFailed, AuditSeverity.Error, ex.Message, ospSession.CurrentUser);
            }
            finally
            {
                dbConn.CloseConnection();
            }
         
            return retVal;
        }


        /// <summary>
        /// Unlike SendOtpMethod, this does not clear the push keys first. On success, delivery
        /// methods 0, 2 and 4 store the request key for CheckPushStatusMethod. Any other method,
        /// for example 1, replies with the push-OTP message and clears only the in-progress flag,
        /// so a later poll returns the default reply.
        /// </summary>
        public string SendPushMethod(short deliveryMethod, spSession ospSession, HttpContext context)
        {
            Connection dbConn = new Connection();

            var retVal = string.Empty;

            try
            {
                if ( dbConn.Connect(false))
                {
                    dbConn.OpenConnection();
                    InterfacePartner interfacePartner = new InterfacePartner();

                    var tPartner = interfacePartner.GetPartner(dbConn, ospSession.CurrentUser.PartnerId);

                    if (tPartner == null)
                    {
                        WriteAuditRecord(AuditAction.SendPushMessage, AuditResultCode.PartnerLoginFailed,AuditSeverity.Error, GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushQuestionFailed") + " tPartner=null", ospSession.CurrentUser);
                        // retVal is still empty here, so the reply has PartnerLoginFailed and an
                        // empty message.
                        return FormatAjaxResponse(AuditResultCode.PartnerLoginFailed.Code, retVal);
                    }

                    // The account name defaults to "SP Admin Portal" unless PushAccountName is
                    // configured.
                    var accountName = "SP Admin Portal";
                    var originatingUrl = string.Empty;
                    var tmpAccountName = SyleLioConfiguration.PushAccountName;

                    if ( !tmpAccountName.IsNullOrEmpty() )
                    {
                        accountName = tmpAccountName;
                    }

                    var tmpRelyingPartyAuthUrl = SyleLioConfiguration.PushRelyingPartyAppAuthorizationUrl;

                    if ( !tmpRelyingPartyAuthUrl.IsNullOrEmpty() )
                    {
                        // The configured URL gets the partner id as a query value; partner 42
                        // gives "...?Id=42". With no URL configured it stays empty.
                        originatingUrl = $"{tmpRelyingPartyAuthUrl}?Id={tPartner.Id}";
                    }

                    var spApi = new AuthServerApi
                    {
                        AdminAuthRequest = true,
                        IpAddressData = GetIpAddressData()
                    };

                    if (spApi.SendPushMessage(dbConn, tPartner, ospSession.CurrentUser.LoginName, string.Empty, 
                                              deliveryMethod, accountName, ospSession.CurrentUser.LoginName, "Login", 
                                              originatingUrl, string.Empty, string.Empty, out var reqKey) == false)
                    {
                       
                        var logMsg = spApi.ErrorMsg;
                        retVal = spApi.ErrorMsg;

                        // For NoPushTokenForUser the API's own message is shown and logged.
                        // Otherwise method 0 shows the question-failed text, and the other methods
                        // show the push-app text, logged together with the API message.
                        if (spApi.ErrorCode != AuditResultCode.NoPushTokenForUser )
                        {
                            retVal = deliveryMethod == 0 ? GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushQuestionFailed") : GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushApp");
                            logMsg = retVal + spApi.ErrorMsg;
                        }

                        WriteAuditRecord(AuditAction.SendPushMessage, AuditResultCode.PartnerLoginFailed, AuditSeverity.Error, logMsg, ospSession.CurrentUser);
                        return FormatAjaxResponse(AuditResultCode.PartnerLoginFailed.Code, retVal);
                    }
                    else
                    {
                        // These delivery methods are answered on the device, so the request key is
                        // kept for polling.
                        if ( deliveryMethod == 0 || deliveryMethod == 2 || deliveryMethod == 4 )
                        {
                            context.Session["SmsPushQuestionInProgress"] = true;
                            context.Session["SmsPushAuthUserReqId"] = reqKey;
                            retVal = FormatAjaxResponse(AuditResultCode.Success.Code, "Waiting for you to authenticate on your mobile....");
                        }
                        else
                        {
                            retVal = FormatAjaxResponse(AuditResultCode.Success.Code, GetSystemMessage("frmTitleEnterOTP_aspxMsgPushOtp"));
                            context.Session["SmsPushQuestionInProgress"] = null;
                        }
                    }
                }
                else
                {
                    retVal = FormatAjaxResponse(AuditResultCode.PartnerLoginFailed.Code, dbConn.GetLastError());
                    WriteAuditRecord(AuditAction.SendPushMessage, AuditResultCode.PartnerLoginFailed, AuditSeverity.Error, dbConn.GetLastError(), ospSession.CurrentUser);
                }
            }
            catch (Exception ex)
            {
                // Method 0 gets the question-failed text and other methods get the push-failed
                // text, a different key from the one used for a failed send above.
                retVal = FormatAjaxResponse(AuditResultCode.PartnerLoginFailed.Code, deliveryMethod == 0 ? GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushQuestionFailed") : GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushFailed"));

                WriteAuditRecord(AuditAction.SendPushMessage, AuditResultCode.PartnerLoginFailed, AuditSeverity.Error, ex.Message, ospSession.CurrentUser);
            }
            finally
            {
                dbConn.CloseConnection();
            }
           
            return retVal;
        }

    }
}
