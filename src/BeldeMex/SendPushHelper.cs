/*
 * Runs the second-factor step of an AJAX login: sending a one-time code, sending a push, polling
 * the push and cancelling it. SendPushMethod stores the push request id, an in-progress flag and
 * the resolved AMR in session. CheckPushStatusMethod requires the first two, validates the
 * request, and on approval records the AMR, marks the session validated and builds the redirect.
 * CancelPush and SendOtpMethod clear the two push keys. Every Connect attempt is paired with
 * CloseConnection and Dispose in a finally block. Connection failures and exceptions write an
 * IP-tagged audit record, while the client gets a JSON reply built by the base class.
 */
using System;
using System.Collections.Generic;

namespace BeldeMex
{
    using SyleLioClassLib;
    using SyleLioClassLib.Models;
    using SyleLioClassLib.Constants;
    using SyleLioClassLib.Configuration;
    using SyleLioClassLib.Database;
    using SyleLioClassLib.Extensions;
    using SyleLioClassLib.Enums;
    using SyleLioClassLib.Utility;
    using System.Web;
using SyleLioClassLib.Authentication;

    public class SendPushHelper : SendAJaxBaseHelper
    {
		/// <summary>
		/// The two push keys are cleared only after Connect succeeds. If Connect fails they stay
		/// set, so a later status poll can still see the push. Connection errors and exceptions
		/// reach only the audit record, and the client gets the same generic text on both paths.
		/// </summary>
		public string CancelPush(spSession ospSession, HttpContext context)
		{
			
			string sRet;

			Connection conn = new Connection();


			try
			{
				if (conn.Connect(false))
				{

                    conn.OpenConnection();

                    context.Session["SmsPushQuestionInProgress"] = null;
                    context.Session["SmsPushAuthUserReqId"] = null;

                    AuthServerApi authServerApi = new AuthServerApi();
                    authServerApi.AdminAuthRequest = true;
                    authServerApi.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(context);
                    authServerApi.ApiKeyName = "SyleLioID SAML2 IdP";

                    return FormatAjaxResponse(AuditResultCode.Success.Code, "Push has been canceled.");

                }
                else
                {

                    sRet = conn.GetLastError();
					sRet = AppendIpAddress(context, sRet);

					WriteAuditRecord(conn, ospSession.CurrentUser, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Error, AuditAction.AdminLogin.Id, sRet);

					sRet = FormatAjaxResponse(AuditResultCode.PartnerLoginFailed.Code, "Push failed. See log for more info.");

										
					return sRet;

				}


			}

			catch (Exception ex)
			{
				sRet = FormatAjaxResponse(AuditResultCode.PartnerLoginFailed.Code, "Push failed. See log for more info.");

				string msg = ex.Message;
				msg = AppendIpAddress(context, msg);

				WriteAuditRecord(conn, ospSession.CurrentUser, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Error, AuditAction.AdminLogin.Id, msg);

				return sRet;
			}

			finally
			{
				// Runs after the returns in both try and catch, and also when Connect failed.
				conn.CloseConnection();
				conn.Dispose();
			}
		}


		/// <summary>
		/// Returns PushExpiredFailure with "No push in progress" unless both push keys are in
		/// session. ValidatePartnerUserOtp checks the stored request id and, on failure, sets
		/// auditResultCode by ref, which picks the reply. On success the reply carries action 2
		/// with the saved SAMLRequest as data when one exists. Otherwise it carries action 1 when
		/// ReturnURL is set, or action 0 after ReturnURL is set to default.aspx.
		/// </summary>
		public string CheckPushStatusMethod(spSession ospSession, HttpContext context)
		{
			
			int iState = 0;
			Connection conn = new Connection();
			InterfacePartnerUser interfacePartnerUser = new InterfacePartnerUser();
			AuditResultCode auditResultCode = AuditResultCode.PushExpiredFailure;

			string sRet = FormatAjaxPushStatusResponse(auditResultCode.Code, "No push in progress");


			if (context.Session["SmsPushAuthUserReqId"] != null && context.Session["SmsPushQuestionInProgress"] != null )
			{
				try
				{
					if (conn.Connect(false))
					{

						//Retrieve partner user information
						conn.OpenConnection();

						if (interfacePartnerUser.ValidatePartnerUserOtp(conn, ospSession.CurrentUser, (string)context.Session["SmsPushAuthUserReqId"], false, true, SyleLioIpAddressUtility.GetIPAddress(context), ref auditResultCode, ref iState))
						{

							String okMsg = GetSystemMessage("frmTitleEnterOTP_aspxMsgLoginOK");
							okMsg = AppendIpAddress(context, okMsg);
							WriteAuditRecord(conn, ospSession.CurrentUser, AuditResultCode.Success.Code, AuditSeverity.Information, AuditAction.AdminLogin.Id, okMsg);

							ospSession.OtpValidated = true;

							// Record the authentication method for the SAML response.
							// The push handler stored the mapped AMR in Session["SmsPushAuthAmr"]
							// when it issued the challenge; fall back to MFA.
							var pushAmr = context.Session["SmsPushAuthAmr"] as string;
							SsoUtil.RecordAuthMethod(context.Session,
								pushAmr.IsNullOrEmpty() ? "mfa" : pushAmr);

							// All push keys and 2famode are cleared on approval, so a repeated
							// poll gets "No push in progress".
							context.Session["2famode"] = null;
							context.Session["SmsPushAuthUserReqId"] = null; // Remove for next push in same session
							context.Session["SmsPushQuestionInProgress"] = null;
							context.Session["SmsPushAuthAmr"] = null;

							// check for redirect												
							int action = 0;
							string actionData = string.Empty;
							string sUrl = "default.aspx";

							if (context.Session["SAMLRequest"] != null )
							{
								action = 2;
								actionData = (string)context.Session["SAMLRequest"];
								sUrl = ssoWebUtil.GetSafeLocalReturnUrl(context.Session["ReturnURL"] as string, "~/default.aspx");
								SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx: context.Session[SAMLRequest] != null");
							}
							else
							{
								action = 1;
								if (context.Session["ReturnURL"] == null )
								{
									SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx: context.Session[ReturnURL] == null");
									action = 0;
									context.Session["ReturnURL"] = "default.aspx";
								} 
								sUrl = ssoWebUtil.GetSafeLocalReturnUrl(context.Session["ReturnURL"] as string, "~/default.aspx");
							}
								
								
							// hack up the url a bit				
							if (sUrl[0] == '~')
							{
								SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx: killing leading tilde in " + sUrl);
								// Drops only the first character, so "~/default.aspx" becomes
								// "/default.aspx".
								sUrl = sUrl.Remove(0,1);
							}
								
							SsoUtil.WriteDiagnosticTrace(string.Format("SSOLogin.aspx: url={0} action={1} payload={2}", sUrl, action, actionData));
								
							// Returns before the cleanup at the end of the method, since the keys
							// were already cleared above.
							return FormatAjaxPushStatusResponse(AuditResultCode.Success.Code, sRet, action, sUrl, actionData);

						}
						else
						{
							// PushBadTooEarly replies with an empty message, and
							// PushExpiredFailure asks the user to send again. Any other code from
							// validation is passed to the client with a generic failure text.
							if (auditResultCode == AuditResultCode.PushBadTooEarly)
							{
								sRet = FormatAjaxPushStatusResponse(AuditResultCode.PushBadTooEarly.Code, ""); 
							}
							else if (auditResultCode == AuditResultCode.PushExpiredFailure )
							{
														sRet = FormatAjaxPushStatusResponse(AuditResultCode.PushExpiredFailure.Code, "Push authentication expired or was canceled. Try sending again.");
							}
							else
							{
							
								sRet = FormatAjaxPushStatusResponse(auditResultCode.Code, "Push authentication failed. Contact your administrator.");
							}

							// Only a push not answered yet keeps its session flags for the next poll; any
							// other failure falls through to clear them below.
							if (auditResultCode == AuditResultCode.PushBadTooEarly)
							{
								return sRet;
							}
						}

					}
					else
					{
					
						sRet = conn.GetLastError();
					sRet = AppendIpAddress(context, sRet);

						// The connection error, tagged with the IP, goes to the audit record. The
						// reply carries conn.GetLastError() as its message.
						WriteAuditRecord(conn, ospSession.CurrentUser, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Error, AuditAction.AdminLogin.Id, sRet);

						sRet = FormatAjaxPushStatusResponse(AuditResultCode.PartnerLoginFailed.Code, conn.GetLastError()); 

					}


				}

				catch (Exception ex)
				{

					string msg = ex.Message;
					msg = AppendIpAddress(context, msg);

					// The exception message goes to the audit record. The reply's text is the
					// connection's last error, not the exception message.
					WriteAuditRecord(conn, ospSession.CurrentUser, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Error, AuditAction.AdminLogin.Id, msg);
					sRet = FormatAjaxPushStatusResponse(AuditResultCode.PartnerLoginFailed.Code, conn.GetLastError()); 

				}


				finally
				{
					conn.CloseConnection();
					conn.Dispose();
				}

			}

			// Always cleanup session flags

			context.Session["SmsPushAuthUserReqId"] = null;
			// Reached when there is no push, after a connection failure or exception, or after a
			// final validation failure. Approval and PushBadTooEarly return earlier. Once the keys
			// are cleared, polling reports "No push in progress" until SendPushMethod stores a new
			// request.
			context.Session["SmsPushQuestionInProgress"] = null;

			return sRet;

		}



		/// <summary>
		/// Clears the push keys first, so a later status poll reports no push in progress once a
		/// code is requested. A missing partner and a failed SendOtp both reply SendOTPExpired with
		/// the same send-failed message. Only the connect and exception paths write an audit
		/// record, and the exception path also appends the exception text to the message sent to
		/// the client.
		/// </summary>
		public string SendOtpMethod(short deliveryMethod, spSession ospSession, HttpContext context)
		{
			
			string sRet = string.Empty;

			context.Session["SmsPushQuestionInProgress"] = null;
			context.Session["SmsPushAuthUserReqId"] = null;


			InterfacePartner interfacePartner = new InterfacePartner();
			Connection conn = new Connection();

			try
			{
				if (conn.Connect(false))
				{

                    conn.OpenConnection();

                    TablePartner tPartner = interfacePartner.GetPartner(conn, ospSession.CurrentUser.PartnerId);

					if (tPartner != null)
					{
						// send the OTP message

						AuthServerApi authServerApi = new AuthServerApi();
						authServerApi.AdminAuthRequest = true;
						authServerApi.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(context);
						authServerApi.ApiKeyName = "SyleLioID SAML2 IdP";

						if (!authServerApi.SendOtp(conn, tPartner, ospSession.CurrentUser.LoginName, string.Empty, string.Empty, deliveryMethod))
						{
							sRet = FormatAjaxResponse(AuditResultCode.SendOTPExpired.Code, GetSystemMessage("frmTitleEnterOPT_aspxMsgSendOTPFailed")); 
						}
						else
						{
							sRet = FormatAjaxResponse(AuditResultCode.Success.Code, GetSystemMessage("frmTitleEnterOTP_aspxMsgSendOTPSend"));
						}

					}
					else
					{
						// display a generic error message
						sRet = FormatAjaxResponse(AuditResultCode.SendOTPExpired.Code, GetSystemMessage("frmTitleEnterOPT_aspxMsgSendOTPFailed"));
					}

				}
				else
				{
					
					string msg = conn.GetLastError();
					sRet = FormatAjaxResponse(AuditResultCode.SendOTPExpired.Code, GetSystemMessage("frmTitleEnterOPT_aspxMsgSendOTPFailed"));
					msg = AppendIpAddress(context, sRet);
					WriteAuditRecord(conn, ospSession.CurrentUser, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Error, AuditAction.LoginFailed.Id, msg);
				}

			}

			catch (Exception ex)
			{

				string msg = ex.Message;
				sRet = FormatAjaxResponse(AuditResultCode.SendOTPExpired.Code, GetSystemMessage("frmTitleEnterOPT_aspxMsgSendOTPFailed") + msg);
				msg = AppendIpAddress(context, sRet);
				WriteAuditRecord(conn, ospSession.CurrentUser, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Error, AuditAction.AdminLogin.Id, msg);
			}

			finally
			{
				conn.CloseConnection();
				conn.Dispose();
			}

			return sRet;

		}

		/// <summary>
		/// Unlike SendOtpMethod, this does not clear the push keys up front. They are set only when
		/// a push to the app, a land line or all channels is accepted. A missing partner is audited
		/// and returned as PartnerLoginFailed, with " tPartner=null" appended to the message.
		/// </summary>
		public string SendPushMethod(short deliveryMethod, spSession ospSession, HttpContext context)
		{
			
			InterfacePartner interfacePartner = new InterfacePartner();
			Connection conn = new Connection();

			String sRet = string.Empty;

			try
			{
				if (conn.Connect(false))
				{

                    conn.OpenConnection();

                    TablePartner tPartner = interfacePartner.GetPartner(conn, ospSession.CurrentUser.PartnerId);

					if (tPartner == null)
					{
						sRet = GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushQuestionFailed") + " tPartner=null";
						sRet = AppendIpAddress(context, sRet);
						WriteAuditRecord(conn, ospSession.CurrentUser, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Error, AuditAction.AdminLogin.Id, sRet);
						return FormatAjaxResponse(AuditResultCode.PartnerLoginFailed.Code, sRet);
					}


					// Server.PushAccountName replaces the default account name when it is set.
					// When Server.PushRelyingPartyAppAuthURL is set, the partner id is appended as
					// a query: "<url>" with partner 42 gives "<url>?Id=42" in the
					// TransactionAmount argument.
					string AccountName = "SP Admin Portal";
					string TransactionAmount = "";
					String pushRpApiUrl = SyleLioConfiguration.GetAppSetting("Server.PushAccountName");
					if (!pushRpApiUrl.IsNullOrEmpty() )
					{
						AccountName = pushRpApiUrl;
					}

					string rpAppAuthUrl = SyleLioConfiguration.GetAppSetting("Server.PushRelyingPartyAppAuthURL");
					if (!rpAppAuthUrl.IsNullOrEmpty() )
					{
						TransactionAmount = rpAppAuthUrl + "?Id=" + tPartner.Id.ToString();
					}

					AuthServerApi authServerApi = new AuthServerApi();
					authServerApi.AdminAuthRequest = true;
					authServerApi.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(context);
					// Uses a different API key name from the other calls in these helpers.
					authServerApi.ApiKeyName = "SyleLioID SAML2 IdP Mobile";

					// pushMessageId comes back through the out parameter and is later stored as
					// the request id that CheckPushStatusMethod validates.
					bool pushSuccess = authServerApi.SendPushMessage(
                        conn,
                        tPartner,
                        ospSession.CurrentUser.LoginName,
                        string.Empty,
                        deliveryMethod,
                        AccountName,
                        ospSession.CurrentUser.LoginName,
                        "Login",
                        TransactionAmount,
                        string.Empty,
                        string.Empty,
                        out string pushMessageId);

					string pushApiMsg = authServerApi.ErrorMsg;
					// sRet starts as the API's error message. For NoPushTokenForUser, that message
					// is what the client sees. For any other failure, the client gets a system
					// message chosen by delivery method, and the audit gets that message followed
					// by the API error.
					sRet = authServerApi.ErrorMsg;

					if (!pushSuccess)
					{
						if (authServerApi.ErrorCode != AuditResultCode.NoPushTokenForUser)
						{
							sRet = (deliveryMethod == (short)SendPushMessageDeliveryMethod.MobileApp) ? GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushQuestionFailed") : GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushApp");
							pushApiMsg = sRet;
							pushApiMsg = pushApiMsg + authServerApi.ErrorMsg;
						}

						pushApiMsg = AppendIpAddress(context, pushApiMsg);
						WriteAuditRecord(conn, ospSession.CurrentUser, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Error, AuditAction.AdminLogin.Id, pushApiMsg);
						sRet = FormatAjaxResponse(AuditResultCode.PartnerLoginFailed.Code, sRet);
						return sRet;
					}
					else
					{
						// App, land line and all-channel deliveries set both keys so
						// CheckPushStatusMethod can poll this request. Any other method is treated
						// as a text message and leaves the in-progress flag null, so a status poll
						// reports no push in progress.
						switch (deliveryMethod)
						{
							case (short)SendPushMessageDeliveryMethod.MobileApp:
							case (short)SendPushMessageDeliveryMethod.LandLine:
							case (short)SendPushMessageDeliveryMethod.All:
								sRet = GetSystemMessage("frmTitleEnterOTP_aspxMsgSendPushQuestion");
								context.Session["SmsPushQuestionInProgress"] = true;
								context.Session["SmsPushAuthUserReqId"] = pushMessageId;

								// Capture the mapped AMR for this push channel; the status check
								// records it for the SAML response once the push is approved.
								SyleLioClassLib.Database.TableDevice pushDevice =
									new SyleLioClassLib.Database.InterfaceDevice().FindDeviceByDeviceType(
										conn, ospSession.CurrentUser.Id,
										(int)SyleLioClassLib.Enums.DeviceTypesEnum.MobileLocal);
								// If no MobileLocal device is found, a null MobileUsage goes to
								// ResolveChannelAmr.
								string pushAmr = SyleLioClassLib.Authentication.SamlAuthContextMapper.ResolveChannelAmr(
									SyleLioClassLib.Enums.DeviceTypesEnum.MobileLocal,
									pushDevice?.MobileUsage,
									(SyleLioClassLib.Enums.SendPushMessageDeliveryMethod)deliveryMethod);
								context.Session["SmsPushAuthAmr"] = pushAmr;

								sRet = FormatAjaxResponse(SyleLioClassLib.Constants.AuditResultCode.Success.Code, "Waiting for you to authenticate on your mobile....");

								break;

							default:

								// Text message
								sRet = FormatAjaxResponse(SyleLioClassLib.Constants.AuditResultCode.Success.Code, GetSystemMessage("frmTitleEnterOTP_aspxMsgPushOtp"));
								context.Session["SmsPushQuestionInProgress"] = null;
								break;

						}
					}

				}
				else
				{
					
					// On a Connect failure, the audit gets the error with the IP, and the client
					// gets the raw connection error text as PartnerLoginFailed.
					string msg = conn.GetLastError();
					msg = AppendIpAddress(context, msg);
					WriteAuditRecord(conn, ospSession.CurrentUser, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Error, AuditAction.AdminLogin.Id, msg);
					sRet = FormatAjaxResponse(AuditResultCode.PartnerLoginFailed.Code, conn.GetLastError());
				}

			}

			catch (Exception ex)
			{

				// The client gets a send-failed message chosen by delivery method, and the
				// exception text goes only to the audit record.
				string msg = ex.Message;
				sRet = (deliveryMethod == (short)SendPushMessageDeliveryMethod.MobileApp) ? GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushQuestionFailed") : GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushFailed");
				sRet = FormatAjaxResponse(AuditResultCode.PartnerLoginFailed.Code, sRet);

				msg = AppendIpAddress(context, msg);
				WriteAuditRecord(conn, ospSession.CurrentUser, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Error, AuditAction.AdminLogin.Id, msg);
			}

			finally
			{
				conn.CloseConnection();
				conn.Dispose();
			}

			return sRet;

		}

	}
}
