using System;
using BellaFen.Extensions;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.Services;
using System.Web.Util;
using System.Collections;
using System.Drawing;
using BellaFen;

namespace BellaFen
{
	/// <summary>
	/// Registers an unassigned hardware token when there is no signed-in session, and
	/// resynchronises the user's own token when there is one.
	/// </summary>
	public class Register : spCommonPage
	{
		protected HtmlHead Head1;
		protected HtmlLink PageTitleIcon;
		protected HtmlForm form1;
		protected Label lblLeftContent;
		protected ImageButton btnBack;
		protected Label lblPageHeader;
		protected HtmlGenericControl divMessageBar;
		protected PlaceHolder phErrorMsgBox;
		protected Label lblDeviceActivationId;
		protected TextBox tbxDeviceActivationId;

		protected Label lblLogin_Name;
		protected TextBox tbxLogin_NameData;

		protected HtmlTableRow trVerifyOtp;
		protected Label lblOtp;
		protected TextBox tbxOtp;
		protected TextBox tbxOtp2;
		
		protected Label lblFirst_Name;
		protected TextBox tbxFirst_NameData;

		protected Label lblLast_Name;
		protected TextBox tbxLast_NameData;
		
		protected Label lblEmail;
		protected TextBox tbxEmailData;

		protected Label lblCellPhone;
		protected TextBox tbxCellPhone;
		
		protected Button btnAction;
		protected Button btnClose;		
		protected Label lblCopy;

		protected void Page_Load(object sender, System.EventArgs e)
		{
			// Check if there is an active secure session.
			var hasSession = CheckSession(false);
			// Without a session the page needs anonymous registration enabled. Otherwise the
			// target page and its query string are saved so the sign-in flow can return here.
			if (!hasSession)
			{
				if (!SyleLioConfiguration.AreAnonymousRegistrationsAllowed())
				{
					Session["QuickStartPage"] = "register.aspx";                
					Session["QuickStartParameters"] = Request.QueryString.ToString();
					// The return after Redirect matters: the rest of Page_Load must not run for a
					// visitor who is not allowed on the page.
					Response.Redirect("default.aspx");
					return;
				}

				// The button caption is set on every request, postbacks included, because it
				// depends on whether a session exists at that moment.
				btnAction.Text = GetSystemMessage("GEN_ButtonRegisterDevice");
			}
			else
			{
				btnAction.Text = GetSystemMessage("GEN_ButtoSyncDevice");
			}

			// Labels and the initial field values are set only on the first load. Postbacks keep
			// what view state restored.
			if (IsPostBack == false)
			{
				btnBack.ToolTip = GetSystemMessage("GEN_ButtonBack");
				btnClose.Text = GetSystemMessage("GEN_ButtonClose");

				lblOtp.Text = GetSystemMessage("frmTitleRegister_aspxLabelVerifyOtp");
				lblOtp.ToolTip = GetSystemMessage("GEN_ToolTipOtp");

				lblLogin_Name.Text = GetSystemMessage("frmTitleRegister_aspxLabelLoginName");
				lblLogin_Name.ToolTip = GetSystemMessage("GEN_ToolTipLoginName");

				// The login-name field is shown only to anonymous visitors. A signed-in user's
				// name comes from the session.
				lblLogin_Name.Visible = !hasSession;
				tbxLogin_NameData.Visible = !hasSession;

				lblLeftContent.Text = GetSystemMessage(hasSession ? "frmTitleRegister_aspxLeftContentIntro" : "frmTitleRegister_aspxLeftContentIntroNoSession", true);

				if (!hasSession)
				{
					lblDeviceActivationId.Text = GetSystemMessage("frmTitleRegister_aspxLabelPrintedSerialNumber");
					lblDeviceActivationId.ToolTip = GetSystemMessage("GEN_ToolTipPrintedSerialNumber");
					// From here on in this block, hasSession is true, so the following Visible
					// assignments hide those fields for both kinds of visitor.
					hasSession = true;
				}
				else
				{
					lblDeviceActivationId.Text = GetSystemMessage("frmTitleRegister_aspxLabelDeviceId");
					lblDeviceActivationId.ToolTip = GetSystemMessage("GEN_ToolTipDeviceId");
				}

				lblCellPhone.ToolTip = GetSystemMessage("GEN_ToolTipCellPhone");

				lblCellPhone.Text = GetSystemMessage("frmTitleRegister_aspxLabelCellPhone");
				lblCellPhone.Visible = !hasSession;
				tbxCellPhone.Visible = !hasSession;

				lblFirst_Name.Text = GetSystemMessage("frmTitleRegister_aspxLabelFirstName");
				lblFirst_Name.ToolTip = GetSystemMessage("GEN_ToolTipFirstName");
				lblFirst_Name.Visible = !hasSession;
				tbxFirst_NameData.Visible = !hasSession;

				lblLast_Name.Text = GetSystemMessage("frmTitleRegister_aspxLabelLastName");
				lblLast_Name.ToolTip = GetSystemMessage("GEN_ToolTipLastName");
				lblLast_Name.Visible = !hasSession;
				tbxLast_NameData.Visible = !hasSession;
				
				lblEmail.Text = GetSystemMessage("frmTitleRegister_aspxLabelEmail");
				lblEmail.ToolTip = GetSystemMessage("GEN_ToolTipEmail");
				lblEmail.Visible = !hasSession;
				tbxEmailData.Visible = !hasSession;

				// Initialize the controls.
				SetControls(GetActivationId());
			}
			else
			{
				//Reset error message fore colors 
				lblDeviceActivationId.ForeColor = Color.Black;				
				// Clears any red error colouring left on the labels by an earlier failed postback.
				lblOtp.ForeColor = Color.Black;
				lblLogin_Name.ForeColor = Color.Black;
			}

			SetPageTitle();
		}

		protected void btnAction_Click(object sender, System.EventArgs e)
		{
			try
			{
				// The session is checked again on the click, because it may have expired since the
				// page was rendered.
				var hasSession = CheckSession(false);
				if (!CheckControls())
					return;

				var api = GetAuthServerApi(Context);
				var currentLoginName = string.Empty;
				var controlLoginName = string.Empty;
				if (hasSession)
				{
					// The typed serial is passed in the second argument when signed in and in the
					// first when anonymous. FindDeviceByTokenId is given only one non-empty value.
					currentLoginName = tbxDeviceActivationId.Text;
				}
				else
				{
					controlLoginName = tbxDeviceActivationId.Text;
				}
				
				var device = api.FindDeviceByTokenId(controlLoginName,currentLoginName);
				if (device == null)
				{
					// The user's text is HTML-encoded before it is echoed into the message.
					DisplayErrorMsg(phErrorMsgBox, string.Format("{0} is not valid. Please confirm this is correct. Error code={1}", HttpUtility.HtmlEncode(tbxDeviceActivationId.Text), api.ErrorCode), Color.Red);
					lblDeviceActivationId.ForeColor = System.Drawing.Color.Red;
					return;
				}

				// The device must be a valid hard token. Other device types are rejected before
				// any sync or activation happens.
				if (!device.IsDeviceValidHardToken())
				{
					DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleRegister_aspxMsgEnterRemainingCredsNotValid"), Color.Red);
					lblDeviceActivationId.ForeColor = System.Drawing.Color.Red;
					return;
				}

				// Pick the sync window that matches the token's OTP type.
				var skew = device.OtpType == QuariVo.Constants.OathType.Event.GetHashCode() ||
				           device.OtpType == QuariVo.Constants.OathType.MobileFIPs.GetHashCode() ||
				           device.OtpType == QuariVo.Constants.OathType.Numeric.GetHashCode() ||
				           device.OtpType == QuariVo.Constants.OathType.RSA.GetHashCode()
					? SyleLioConfiguration.EventSyncWindow.ToInt32(30)
					: SyleLioConfiguration.TimeSyncWindow.ToInt32(5);

				// Signed in means resynchronise. Anonymous means first activation, with the login
				// name taken from the form.
				if (hasSession)
				{
					// Verify that logged in user name matches user name associated with the token
					if (!device.Username.Equals(m_ospSession.CurrentUser.LoginName, StringComparison.OrdinalIgnoreCase))
					{
						DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleRegister_aspxMsgUserMismatch"), Color.Red);
						return;
					}

					// Sync OTP tokens using last provided OTPs.    
					if (!api.SyncOtp(device.Username, tbxOtp.Text, tbxOtp2.Text, skew, tbxDeviceActivationId.Text))
					{
						DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleRegister_aspxMsgOTPBad"), Color.Red);
						return;
					}
					DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleRegister_aspxMsgTokenSyncOk"), Color.Green);
				}
				else
				{
					// Activate OTP token.
					if (!api.ActivateOtpDevice(tbxLogin_NameData.Text, tbxOtp.Text, tbxOtp2.Text, skew, tbxDeviceActivationId.Text))
					{
						DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleRegister_aspxMsgTokenActivatationFailed"), Color.Red);
						return;
					}

					// The PIN-change hand-off is considered only for an anonymous visitor, and
					// only when the VPN PIN reset feature is on.
					if (!CheckSession(false) && SyleLioConfiguration.IsVpnResetPinAllowed())
					{
						var user = api.FindUser(device.Username, false);

						if (user != null && user.PasswordReset)
						{
							// These session entries carry the verified state and the prefilled
							// user to changepasswordo.aspx.
							Session["ChangePasswordo.aspx_OtpVerified"] = true;
							Session["ChangePasswordo.aspx_IntialMessage"] = GetSystemMessage("frmTitleRegister_aspxMsgOtpIsGoodChangePin");
							Session["ChangePasswordo.aspx_IntialUser"] = device.Email;
							// Passing false leaves the thread running, so the return is what stops
							// the success message and the lockdown below.
							Response.Redirect("changepasswordo.aspx", false);
							return;
						}
					}

					DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleRegister_aspxMsgTokenActivationOK"), Color.Green);
				}

				// Once we have had a successful process, we want to prevent the user from
				// changing the serial number, so that means we can hide/disable the button
				// and set the serial number textbox to read only.
				btnAction.Visible = false;
				// Locking the serial after success stops a second action from being sent against a
				// different token on this page.
				tbxDeviceActivationId.ReadOnly = true;
			}
			catch (Exception ex)
			{
				// Any API or data failure is shown as the exception message rather than as an
				// error page.
				DisplayErrorMsg(phErrorMsgBox, ex.Message, Color.Red);
			}

			SetPageTitle();
		}

		protected void btnBack_Click(object sender, ImageClickEventArgs e)
		{
			ReturnToCaller();
		}

		protected void btnClose_Click(object sender, System.EventArgs e)
		{
			ReturnToCaller();
		}

		protected void btnSendKeyCodeSMS_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			var hasSession = CheckSession(false);
			var activationId = string.Empty;
			var loginName = string.Empty;
			

			// Next, check if there is device index in the session... if this is a post from QuickStart, then
			// the session will not be there, and we need to check if the user entered the serial number.
			var api = GetAuthServerApi(Context);
			if (!hasSession)
			{
				// Anonymous senders are resolved by serial. A non-zero ErrorCode is taken as "not
				// found" before the device is used.
				var device = api.FindDeviceByTokenId(string.Empty, tbxDeviceActivationId.Text);
				if (api.ErrorCode != 0)
				{
					DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleRegister_aspxMsgInvalidDeviceId"), Color.Red);
					return;
				}

				activationId = device.PrintedSerialNumber;
				loginName = device.Username;
			}
			else
			{
				// If this is a post from check_password.aspx, then we know the user has a device
				loginName = m_ospSession.CurrentUser.LoginName;
				// Signed-in users use the token chosen earlier. This requires CurrentTokenArrayId
				// to be set in the session as an int index.
				activationId = m_ospSession.CurrentUser.Devices[(int)Session["CurrentTokenArrayId"]].PrintedSerialNumber;
			}

			// Sends an activation link by SMS using the configured mobile activation URL, which
			// may be empty.
			if (!api.SendTokenActivation(loginName, activationId, SyleLioConfiguration.ActivateSPMobileUrl, QuariVo.Constants.NotificationTransport.SMS))
			{
				DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleRegister_aspxMsgOTPBadSmsSentFailed") + api.ErrorMsg, Color.Red);
				return;
			}

			DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleRegister_aspxMsgSmsSentOK"), Color.Green);
		}

        protected void btnVerify_Click(object sender, System.EventArgs e)
        {
			try
			{
				var api = GetAuthServerApi(Context);
				// This should never happen, since we get the user name from the
				// token, and we validate the token's existence when searching for
				// the user in the step one of the form.
				var device = api.FindDeviceByTokenId(string.Empty, tbxDeviceActivationId.Text);
				if (device == null)
				{
					DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleActivate_aspxMsgInvalidDeviceId"), Color.Red);
					return;
				}

				// A PartnerId of -1 marks a device not assigned to a client. OTP validation is
				// skipped for it.
				if (device.PartnerId == -1)
				{
					DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleActivate_aspxMsgDeviceNotAssignedToClient"), Color.Red);
					return;
				}

				// Validates a single code from tbxOtp only. The second OTP box is not used here.
				if (api.ValidateOtp(device.Username, tbxOtp.Text, device.PrintedSerialNumber))
				{
					DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleActivate_aspxMsgOtpIsGood"), Color.Green);
				}
				else
				{
					DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleActivate_aspxMsgOTPBad") + api.ErrorMsg, Color.Red);
				}
			}
			catch (Exception ex)
			{
				DisplayErrorMsg(phErrorMsgBox, ex.Message, Color.Red);
			}

			SetPageTitle();
		}

		///*******************************************************************************
		///
		/// Helper methods
		///
		///*******************************************************************************

		private bool CheckControls()
		{
			// Check if the the validations succeeded.
			var bMissingEntries = false;
			// Gathers every missing-field message so all of them are shown together rather than
			// one per postback.
			var errMessage = new ArrayList();

			// We need at a minimum user name and activation code.
			if (tbxDeviceActivationId.Text.IsNullOrEmpty())
			{
				errMessage.Add(GetSystemMessage("frmTitleRegister_aspxMsgNoDeviceId"));
				lblDeviceActivationId.ForeColor = Color.Red;
				bMissingEntries = true;
			}

			// The login name is required even for signed-in users, whose field is hidden. It must
			// therefore carry a value from the form.
			if (tbxLogin_NameData.Text.IsNullOrEmpty())
			{
				errMessage.Add(GetSystemMessage("frmTitleRegister_aspxMsgNoLoginName"));
				lblLogin_Name.ForeColor = Color.Red;
				bMissingEntries = true;
			}

			// Only the first OTP is mandatory here. The second code is left to the server call to
			// judge.
			if (tbxOtp.Text.IsNullOrEmpty())
			{
				errMessage.Add(GetSystemMessage("frmTitleRegister_aspxMsgNoOtp1"));
				lblOtp.ForeColor = Color.Red;
				bMissingEntries = true;
			}

			if (bMissingEntries)
			{
				DisplayErrorMsg(phErrorMsgBox, errMessage, Color.Red);
			}

			return !bMissingEntries;
		}

		private string GetActivationId()
		{
			// Check if we have a session so that we can check if we want
			// to auto populate Serial Number
			if (Session["CurrentTokenArrayId"]!=null)
			{
				tbxDeviceActivationId.Enabled = false;
				return m_ospSession.CurrentUser.Devices[(int)Session["CurrentTokenArrayId"]].PrintedSerialNumber;
			}

			// This page is called using QuickStart structpre, if there is no
			// session, that is what would take place here, and we need to validate
			// the serial number
			var activationId = Request.QueryString["DeviceId"];
			if (activationId.IsNullOrEmpty())
			{
				activationId = Request.QueryString["tokenId"];
			}

			return activationId;
		}

		private void ReturnToCaller()
		{
			// Both a missing token index and a lost session send the visitor back to default.aspx
			// with a cleared session.
			if ((Session["CurrentTokenArrayId"] == null) || !CheckSession(false))
			{
				// The user was not logged into the system, so clear the session
				// and return back to the default.aspx, which will prompt the user
				// for login name and corresponding credentials.
				Session[spSession.SESSION_CONST] = null;
				Session.Abandon();
				Response.Redirect("default.aspx", true);
				return;
			}

			// Send the user to the main page, based on the state of the session variable.
			// This points us to the farthest page on the workflow (either check_activate or auth_response)
			Response.Redirect("main.aspx", true);
		}

		private void SetControls(string activationId)
		{
			// Check if this is a quickstart... the purpose of these settings is
			// so that when the user follows a URL from a mail, we can set the Url
			// back and not ask for the proper values. Obviously, the user would be
			// asked to confirm and enter the respective credentials.
			// Since all these values are supplied, we can assume new user and jump
			// right to the OTP step.
			if (activationId.IsNullOrEmpty())
			{
				// With no DeviceId or tokenId, the psn query value is the last place to prefill
				// the serial from.
				tbxDeviceActivationId.Text = Request.QueryString["psn"];
				if (tbxDeviceActivationId.Text.IsNullOrEmpty())
				{
					// If any of the values are not provided, it is as if the user
					// opened a session. It is expected that in the next postback
					// the login name, email and activation token will be provided.
					// That way we can guide the user in below steps.
					DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleRegister_aspxMsgEnterRemainingCreds"), Color.White);
					lblDeviceActivationId.ForeColor = Color.Red;
				}
				else
				{
					DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleRegister_aspxMsgEnterRemainingCreds"), Color.White);
				}
			}
			else
			{
				// We are not in step one (QuickStart case) so we need to search for the
				// device index to know if we need to advance to step two.
				if (!CheckSession(false) || Session["CurrentTokenArrayId"] == null)
				{
					// Formal first approach, user is visiting this web site from portal page not quick start.
					var api = GetAuthServerApi(Context);
					var device = api.FindDeviceByTokenId(string.Empty, activationId);
					// The API's ErrorCode, not a null device, decides whether the lookup failed.
					if (api.ErrorCode != 0)
					{
						// If the device id is not valid, go back to page one.
						DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleRegister_aspxMsgEnterRemainingCreds"), Color.Red);
						return;
					}

					if (!device.IsDeviceValidHardToken())
					{
						DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleRegister_aspxMsgEnterRemainingCredsNotValid"), Color.Red);
						// A non-hard-token serial is cleared so it isn't submitted again.
						tbxDeviceActivationId.Text = string.Empty;
						lblDeviceActivationId.ForeColor = Color.Red;
						return;
					}

					// The field is replaced with the device's printed serial, which may differ
					// from the query value that was used to find it.
					tbxDeviceActivationId.Text = device.PrintedSerialNumber;
				}
			}
		}

		private void SetPageTitle()
		{
			Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleRegister_aspx");
			lblCopy.Text = GetSystemMessage("frmCopyright");
			PageTitleIcon.Href = GetSystemMessage("frmPageTitleIcon");
			lblPageHeader.Text = GetSystemMessage("frmTitleRegister_aspx");
		}
	}
}
