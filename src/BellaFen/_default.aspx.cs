/*
 * Runs the two-step login page. Page_Load sets culture and labels, lets a mobile sessionToken log
 * the user in directly, and refuses to work when the system settings or the Server.2FARequired
 * policy are invalid. btnLogin_Click checks the first factor, either through the auth server REST
 * API or against Active Directory, builds an spSession and stores it in Session. The policy in
 * SeeIfAccountRequiresLoginMfa then either completes the login or sets Session[_2FaMode] to "1"
 * and shows the OTP controls. On later postbacks the stored session is loaded into m_ospSession
 * and the second factor is finished by a typed OTP (ValidateOtp) or a polled push (SendPush and
 * WaitOnPush). Every successful path sets OtpValidated, clears the 2FA mode and leaves through
 * StartMainPage. Session[SESSION_CONST] and Session[_2FaMode] together decide which step the page
 * is on.
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Text;
using System.Web.UI.HtmlControls;
using QuariVo;
using BellaFen.Extensions;
using System.Web.Services;

namespace BellaFen
{
	public partial class _default : spCommonPage
	{
	  // Used to indicate the mode the session is in, second factor authenticaiton (2) or just performing first factor
	  internal string _2FaMode = "2famode";
	  /// <summary>
	  /// Restored from Session["SmsPushQuestionInProgress"] on each postback and cleared by
	  /// ValidateOtp once it has used the stored request ID in place of the typed OTP.
	  /// </summary>
	  private bool _smsPushQuestionInProgress = false;

	  /// <summary>
	  /// The page counts as first factor whenever either the session object or the 2FA mode entry
	  /// is missing; CheckSessionState uses the same test to choose which controls to show.
	  /// </summary>
	  private bool IsFirstFactor
	  {
		get
		{
		  // Example: after a successful password step Session[_2FaMode] is "1" and the session
		  // object is stored, so this is false; logging out or clearing the mode makes it true
		  // again.
		  return ((Session[spSession.SESSION_CONST] == null) || (Session[_2FaMode] == null));
		}
	  }

	  /// <summary>
	  /// Order matters here: culture first so messages and formats follow the browser, then the
	  /// sessionToken shortcut, labels, configuration checks, and finally the split between first
	  /// load and postback.
	  /// </summary>
	  protected void Page_Load(object sender, System.EventArgs e)
		{
		  try
		  {
			//The following code helps to detect the request Language. 
			if (Request.UserLanguages != null && Request.UserLanguages.Length != 0)
			{
			  // An unknown or wildcard language tag raises CultureNotFoundException, which is
			  // caught here so the page still loads with the server's culture.
			  try
			  {
				// the first tag without its quality suffix (";q=0.8")
				string language = Request.UserLanguages[0].Split(';')[0];
				// This code snippet sets the Current Culture based on the Request Languages
				System.Threading.Thread.CurrentThread.CurrentCulture =
				  System.Globalization.CultureInfo.CreateSpecificCulture(language);
				// This code snippet sets the Current Culture based on the Request Languages
				System.Threading.Thread.CurrentThread.CurrentUICulture =
				  new System.Globalization.CultureInfo(language);
			  }
			  catch (System.Globalization.CultureNotFoundException)
			  {
				// a wildcard or unknown tag leaves the culture as it is
			  }
			}

			// True only when a sessionToken in the query logged the user in and StartMainPage
			// redirected; the rest of the page setup is skipped in that case.
			if (ValidateSessionToken(sender)) return;  

			//Set User Interface labels and message boxes
			//---------------------------------------
			Title               = GetSystemMessage( "frmTitlePrefix", false ) + " :: " + GetSystemMessage("frmTitleDefault_aspx", false);
			// The second argument of this GetSystemMessage overload is passed as true only for the
			// left-panel intro texts below; every other label uses false.
			lblPageHeader.Text  = GetSystemMessage( "frmTitleDefault_aspx", false );
			lblCopy.Text        = GetSystemMessage( "frmCopyright", false );  
			PageTitleIcon.Href  = GetSystemMessage( "frmPageTitleIcon", false );
			string endPoint;
			Constants.AuthenticationDirectory endPointType;
			// The directory type decides what the form offers; a lookup failure inside
			// FindPartnerSettings leaves it at None.
			FindPartnerSettings( out endPoint, out endPointType );
			// The forgotten-password link is offered only for accounts checked by the auth server
			// itself (directory type None), not for external directories.
			hplForgotPassword.Visible = (endPointType == Constants.AuthenticationDirectory.None);
			// When PIN reset is allowed, the password label and reset link use PIN wording instead
			// of password wording.
			if (SyleLioConfiguration.IsVpnResetPinAllowed())
			{
			  lblPassword.Text        = GetSystemMessage( "frmTitleDefault_aspxLabelPin", false );  
			  hplForgotPassword.Text  = GetSystemMessage( "frmTitleDefault_aspxLabelPinReset", false );  

			}
			else
			{
			  lblPassword.Text        = GetSystemMessage( "frmTitleDefault_aspxLabelPassword", false );  
			  hplForgotPassword.Text  = GetSystemMessage( "frmTitleDefault_aspxLabelPasswordReset", false ); 

			}

			lblDomain.Text      = GetSystemMessage( "frmTitleDefault_aspxLabelDomain", false );
			// The domain field is hidden on every load, so btnLogin_Click stores whatever text it
			// posts as DomainName.
			lblDomain.Visible   = false;
			tbxDomain_Name.Visible = false;
			lblOTP.Text         = GetSystemMessage( "frmTitleDefault_aspxLabelOTP", false );
			btPush.ToolTip      = GetSystemMessage( "frmTitleEnterOTP_aspxLabelPushAuth", false );
			btSMSPush.ToolTip   = GetSystemMessage( "frmTitleEnterOTP_aspxLabelSendSMSPush", false );
			btnEMailOTP.ToolTip = GetSystemMessage( "frmTitleEnterOTP_aspxLabelSendEmail", false );
			btVoicePush.ToolTip     = GetSystemMessage( "frmTitleEnterOTP_aspxLabelVoicePush", false );
			btnSendVoiceOTP.ToolTip = GetSystemMessage( "frmTitleEnterOTP_aspxLabelSendVoiceOTP", false );
			btnSendSMSOTP.ToolTip   = GetSystemMessage( "frmTitleEnterOTP_aspxLabelSendSMS", false );

			tbxDomain_Name.Attributes.Add("placeholder", "Enter domain");
			tbxOTP.Attributes.Add("placeholder", "Enter OTP");
			tbxPassword.Attributes.Add("placeholder", "Enter password");
			tbxUser_Name.Attributes.Add("placeholder", "Enter username");
  
			// Session[_2FaMode] is used to indicate the state of the session. If the workflow is performing first factor authentication, this value will be "1".
			// If the workflow has completed of first factor authentication and is performing second-factory authentication, this value will be "2".
			if (Session[_2FaMode] != null)
			{
			  // "1" marks a passed first factor awaiting the second, which gets the 2FA intro and
			  // no reset link; the value "2", set while an OTP is checked, leaves the intro text
			  // as it was.
			  if ( ((string)Session[_2FaMode]).Equals("1") )
			  {
				lblLeftContent.Text = GetSystemMessage( "frmTitleDefault_aspxLeftContentIntro2fa", true );
				//Hide the forgotten password link
				hplForgotPassword.Visible = false;
			  }
			}
			// If we are not doing 2FA, then we are doing 1FA
			else
			{
			  lblLeftContent.Text = GetSystemMessage( "frmTitleDefault_aspxLeftContentIntro", true );
			}

			// Verify if the system has been configured correctly
			if (IsSystemConfigured() == false) 
			{ 
			  DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleDefault_aspxMsgInvalidSystemConfiguration", false), System.Drawing.Color.Red, false); 
			  btnLogin.Enabled = false;
			  hplForgotPassword.Enabled = false;
			  return;
			}

			// Verify if the authentication policy has the correct value
			if (Is2FaOptionValid() == false) 
			{ 
			  DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleDefault_aspxMsgInvalidAuthenticationPolicy", false), System.Drawing.Color.Red, false); 
			  btnLogin.Enabled = false;
			  hplForgotPassword.Enabled = false;
			  return;
			}
  
			//-----------------------------------
			// Neither of these happen if PostBack
			//-----------------------------------
			if (IsPostBack == false)
			{
			  //Need to set these in code as async resposnes seem to reset text values on Postback
			  btnLogin.Text       = GetSystemMessage( "GEN_ButtonLogin", false ); 
			  // A fresh GET clears any unfinished SMS push state left over from an earlier visit
			  // in the same session.
			  Session["SmsPushQuestionInProgress"] = null;

			  //Check to see if username and/or loggedout flags (u, userLoggedOut) are part of the url and set values accordingly
			  if (!Request.QueryString["u"].IsNullOrEmpty()) tbxUser_Name.Text = Request.QueryString["u"];
			  if (!Request.QueryString["userLoggedOut"].IsNullOrEmpty()) Session["UserLoggedOut"] = true;
			  btnUseFidoToken.Value = GetSystemMessage("frmTitleEnterOTP_aspxButtonUsePasskey", false);
			  bool bFidoPasswordlessEnabled = SyleLioConfiguration.IsFidoPasswordlessEnabled();
			  // The passkey button and its "always use" checkbox appear only when passwordless
			  // FIDO is enabled in configuration.
			  btnUseFidoToken.Visible = bFidoPasswordlessEnabled;
			  chkAlwaysUseFidoSecurityKey.Text = GetSystemMessage("frmTitleLogin_aspxAlwaysUsePassKey", false);
			  chkAlwaysUseFidoSecurityKey.Visible = bFidoPasswordlessEnabled;
			}
			//-----------------------------------
			// These are done onRepost
			//-----------------------------------
			else
			{
			    // Fields of the page instance do not survive between requests, so the stored
			    // session is reloaded here before click handlers read m_ospSession.CurrentUser.
			    m_ospSession = (spSession) Session[spSession.SESSION_CONST];
			    // The in-progress flag is stored as a bool in Session and copied to the field for
			    // ValidateOtp to use during this request.
			    if (Session["SmsPushQuestionInProgress"] != null) _smsPushQuestionInProgress = (bool)Session["SmsPushQuestionInProgress"];
			    lblUser_Name.ForeColor  = System.Drawing.Color.Black;
			    lblPassword.ForeColor   = System.Drawing.Color.Black;
			}

		  }
		  catch (Exception ex)
		  {
			// Any error in setting up the page is shown in the message box together with the
			// exception message, and the page still renders.
			DisplayErrorMsg( phErrorMsgBox, "Something went horribly wrong.  :(" + ex.Message, System.Drawing.Color.Red, false );
		  }
		}  // <-- End Page_Load() - - -


	  protected void Page_PreRender(Object sender, EventArgs e)
	  {
		// The script block is registered on every request, because IsFirstFactor can change during
		// the click handlers that run before PreRender.
		ShowFidoScriptBlock();

		// Separate cookies remember the "always use FIDO" choice for passwordless first factor and
		// for second factor, matching the names set in chkAlwaysUseFidoSecurityKey_CheckedChanged.
		string cookiename = IsFirstFactor 
							  ? "AlwaysUseFidoPasswordless" 
							  : "AlwaysUseFidoSecondFactor" ;
		bool userLoggedOut;
		// A missing flag gives null, TryParse fails and leaves false; the bool true stored by
		// Page_Load becomes "True", which parses as true.
		bool.TryParse(Session["UserLoggedOut"]?.ToString(), out userLoggedOut);

		if (userLoggedOut) return;

		// The checkbox mirrors the cookie only when its value is exactly "true"; a missing cookie
		// or "false" leaves it unchecked.
		chkAlwaysUseFidoSecurityKey.Checked = Request.Cookies[cookiename] != null && Request.Cookies[cookiename].Value == "true";
	  }
	  protected void btEMailOTP_Click(object sender, ImageClickEventArgs e)
	  {
		// CheckSessionState returns false outside the second step after switching the form back to
		// credentials, so the OTP buttons do nothing until a password has been accepted.
		if (!(CheckSessionState())) return;
		if (m_ospSession.CurrentUser.Email.IsNullOrEmpty())
		{
		  DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleDefault_aspxMsgNoEmail", false), System.Drawing.Color.Red, false);
		  return;
		}
		// SendOtp only asks the server to send a code; the user then types it and submits through
		// btnLogin_Click, which calls ValidateOtp.
		SendOtp(Constants.SendOtpDeliveryMethods.Email);
	  }

	  /// <summary>
	  /// One button serves both steps: when the OTP field is showing it validates the second
	  /// factor, otherwise it runs the full first-factor login.
	  /// </summary>
	  protected void btnLogin_Click(object sender, System.EventArgs e)
	  {
		spSession oSession  = new spSession();

		try
		{
		  int is2FaRequired = Is2FaRequired();

		  // A visible OTP field together with a set 2FA mode means the user is submitting a code.
		  // If the reloaded session has no user, control falls through and the first-factor login
		  // runs again.
		  if (Session[_2FaMode] != null && tbxOTP.Visible) 
		  {
			Session[_2FaMode] = "2";
			if( (m_ospSession != null) && (m_ospSession.CurrentUser != null) )
			{ 
			  ValidateOtp();
			  // Called after ValidateOtp so the form shows the OTP controls again when validation
			  // fails; a successful validation has already redirected.
			  CheckSessionState();
			  return;
			}
		  }

		  lblLeftContent.Text = GetSystemMessage("frmTitleDefault_aspxLeftContentIntro", true);
		  // Clearing the mode makes every later check treat the page as first factor until this
		  // login sets "1" again.
		  Session[_2FaMode] = null;

		  string endPoint;
		  Constants.AuthenticationDirectory endPointType;
		  FindPartnerSettings(out endPoint, out endPointType);
		  string message = String.Format(GetSystemMessage("frmTitleDefault_aspxMsgDirectoryAuthEndPointNotSet", false), endPointType);
		  message = AppendIpAddress(message);
		  // Audits the resolved directory type before any credential check; the user is still null
		  // here, so the record carries no partner or user ID.
		  WriteAuditRecord( oSession.CurrentUser, 9000, (short)2, message );

		  // A new session object is built for every attempt and is stored in Session only after
		  // all checks below pass.
		  oSession.Initialize();
		  oSession.DirAuthType = (int) endPointType;

		  // Problems are collected so that an empty username and an empty password are reported
		  // together in one message box.
		  ArrayList Errors = new ArrayList();
		  //Check for empty user name
		  if (tbxUser_Name.Text.IsNullOrEmpty())
		  {
			Errors.Add(GetSystemMessage("frmTitleDefault_aspxMsgUsernameEmpty", false));
			lblUser_Name.ForeColor  = System.Drawing.Color.Red;
		  }

		  //Check for special characters
		  if(tbxUser_Name.Text.IndexOf('/') != -1)
		  {
			Errors.Add(GetSystemMessage("frmTitleDefault_aspxMsgUsernameContainsBackslash", false));
			lblUser_Name.ForeColor  = System.Drawing.Color.Red;
		  }

		  //Check for empty password
		  if((endPointType != Constants.AuthenticationDirectory.None) && (tbxPassword.Text.IsNullOrEmpty()))
		  {
			Errors.Add(GetSystemMessage("frmTitleDefault_aspxMsgPasswordEmpty", false));
			lblPassword.ForeColor   = System.Drawing.Color.Red;
		  }

		  //Display errors if there are any
		  if (Errors.Count > 0)
		  {
			DisplayErrorMsg(phErrorMsgBox, Errors, System.Drawing.Color.Red, false);
			return;
		  }

		  // Check validity of password
		  bool ShouldChangePassword = false;
		  bool ResettingPassword = false;
		  AuthServerRestApi svc = GetAuthServerApi(this.Context);
		  if (endPointType == Constants.AuthenticationDirectory.None)
		  {
			// For type None the user is looked up on the auth server by the typed name; a null
			// result ends in the login-failure branch.
			oSession.CurrentUser  = svc.FindUser(tbxUser_Name.Text, true);
			if ( oSession.CurrentUser != null )
			{
			  // With PIN reset allowed, a user flagged PasswordReset who left the field empty has
			  // it filled with the fixed value in this line, so ValidateUser is still called.
			  if (SyleLioConfiguration.IsVpnResetPinAllowed() && tbxPassword.Text.Trim().IsNullOrEmpty() && oSession.CurrentUser.PasswordReset) tbxPassword.Text = "999999";
			  else if (tbxPassword.Text.IsNullOrEmpty())
			  {
				DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleDefault_aspxMsgPasswordEmpty", false), System.Drawing.Color.Red, false);
				lblPassword.ForeColor   = System.Drawing.Color.Red;
				return;
			  }
			  string sessionToken;
			  Constants.AdminRoleEnum role;
			  // A failed validation does not always reject the login: the error code below decides
			  // whether the user goes to a change or reset page or is dropped.
			  if (!svc.ValidateUser(oSession.CurrentUser.LoginName, tbxPassword.Text.Trim(), out sessionToken, out role))
			  {
				// 9105 leads to a PIN reset when PIN reset is allowed and to a forced password
				// change otherwise; 9122 always leads to a reset. Any other code clears
				// CurrentUser, which becomes a login failure.
				switch (svc.ErrorCode)
				{
				  case 9105:
					if (SyleLioConfiguration.IsVpnResetPinAllowed()) ResettingPassword = true;
					else ShouldChangePassword = true;
					break;
				  case 9122:
					ResettingPassword = true;
					break;
				  default:
					oSession.CurrentUser  = null;
					break;
				}
				// For PIN resets, allow reset with PUSH if user has push capabilities
				if (ResettingPassword)
				{
				    // A reset is only allowed for users with at least one registered device;
				    // without one the attempt stops and the user is cleared.
				    if ((oSession.CurrentUser.Devices == null) || (oSession.CurrentUser.Devices.Length == 0))
				    {
				      DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleDefault_aspxMsgPasswordResetNotPermitted", false), System.Drawing.Color.Red, false);
				      oSession.CurrentUser = null;
				      return;
				    }
				}
			  }
			  // The token returned by ValidateUser is kept on the session;
			  // CreateFidoServerSessionToken later hands it to the page script.
			  oSession.SessionToken = sessionToken;
			}
		  }
		  else 
		  {
			// Azure AD and LDAP directory types are refused with their own messages before any
			// lookup takes place.
			if (endPointType == Constants.AuthenticationDirectory.AzureAD)
			{
			  message = GetSystemMessage("frmTitleDefault_aspxMsgAzureADNOtSupported", false);
			  DisplayErrorMsg(phErrorMsgBox, message, System.Drawing.Color.Red, false);
			  return;
			}
			else if (endPointType == Constants.AuthenticationDirectory.Ldap)
			{
			  message = GetSystemMessage("frmTitleDefault_aspxMsgLdapSupported", false);
			  DisplayErrorMsg(phErrorMsgBox, message, System.Drawing.Color.Red, false);
			  return;
			}
			else if (endPointType == Constants.AuthenticationDirectory.ActiveDirectory)
			{
			  string domain;
			  string user;
			  // The typed name is split into domain and user parts, for example so that a
			  // domain-qualified name authenticates with its user part against that domain.
			  tbxUser_Name.Text.SplitDomain(out domain, out user);

			  // Use domain name on form, otherwise, use default domain name for system
			  if (domain.IsNullOrEmpty()) 
			  {
				// Without a domain in the typed name the configured directory endpoint is used, or
				// "." when that is empty.
				domain = endPoint.IsNullOrEmpty() ? "." : endPoint;
			  }

			  // if UPN is true, send entire email address, otherwise send only user name (no domain)
			  if (GetUseUpn()) oSession.CurrentUser  = svc.FindUser(tbxUser_Name.Text, false);
			  else oSession.CurrentUser  = svc.FindUser(user, false);
			  
			  string resultMessage;
			  if (oSession.CurrentUser != null)
			  {
				// The directory is queried only when the auth server knows the user, so an unknown
				// user skips straight to the failure branch.
				if (!DomainAuthentication.AuthenticateUser(domain, user, tbxPassword.Text, out resultMessage))
				{
				  DisplayErrorMsg(phErrorMsgBox, resultMessage, System.Drawing.Color.Red, false);
				  return;
				}
			  }
			}
			else
			{
			  // Any other directory type is rejected, with "%1" in the message replaced by the
			  // type's name.
			  message = GetSystemMessage("frmTitleDefault_aspxMsgInvalidDirectory", false).Replace("%1", endPointType.ToString());
			  DisplayErrorMsg(phErrorMsgBox, message, System.Drawing.Color.Red, false);
			  return;
			}
		  }

		  // Inform user if login failed
		  if (oSession.CurrentUser == null)
		  {
			// The failure text is assembled below: a REST-specific message when applicable,
			// otherwise a generic sentence, with the server's error text appended in both cases.
			message = string.Empty;

			// Check for special error conditions
			if ((svc.ErrorCode == AuthServerRestApi.AuthServerApiRestError) || (svc.ErrorCode == 9998))
			{
			  message = GetSystemMessage("frmTitleDefault_aspxMsgRESTError", false);
			  // Write out to audit log
			  this.WriteAuditRecord(oSession.CurrentUser, 9999, (short) 3, svc.ErrorMsg);
			}

			// Check if message should be long form
			if (svc.ErrorMsg.IsNullOrEmpty()) message = "User login failure. Password is incorrect, account does not exist or account is disabled.";

			// Singal to user
			message = message + svc.ErrorMsg;
			DisplayErrorMsg(phErrorMsgBox, message, System.Drawing.Color.Red, false);
			message = AppendIpAddress( message );
			WriteAuditRecord( oSession.CurrentUser, 9001, (short)1, message );
			// Dropping the object means nothing from this attempt reaches Session.
			oSession = null;
		  }
		  else
		  {
			// Check if account is disabled
			if ((!oSession.CurrentUser.Enabled).Value)
			{
			  message = GetSystemMessage("frmTitleDefault_aspxMsgLoginFailedAcctDisabled", false);
			  DisplayErrorMsg(phErrorMsgBox, message, System.Drawing.Color.Red, false);
			  message = AppendIpAddress(message);
			  WriteAuditRecord(oSession.CurrentUser, 9001, (short) 3, message);
			  oSession = null;
			  return;
			}

			// Check if user is allowed to login, depends on whether they have 2FA enabled or not
			// Capture user data, Set up search details
			oSession.PartnerId         = oSession.CurrentUser.PartnerId;
			// Date and time patterns come from the UI culture chosen in Page_Load, so they follow
			// the browser's first language.
			oSession.DateFormat        = Thread.CurrentThread.CurrentUICulture.DateTimeFormat.ShortDatePattern;
			oSession.TimeFormat        = Thread.CurrentThread.CurrentUICulture.DateTimeFormat.LongTimePattern;
			oSession.DomainName        = tbxDomain_Name.Text;
			oSession.OtpValidated      = false;
			bool BypassMFA			   = oSession.CurrentUser.BypassMFA;

			// The policy check may set OtpValidated; a false result means MFA is mandatory but
			// every device is disabled, which rejects the login.
			if (!SeeIfAccountRequiresLoginMfa(oSession, is2FaRequired))
			{
			  message = GetSystemMessage("frmTitleDefault_aspxMsgLoginNotPermittedAuthenticationPolicyViolation", false);
			  DisplayErrorMsg(phErrorMsgBox, message, System.Drawing.Color.Red, false);
			  message = AppendIpAddress(message);
			  WriteAuditRecord(oSession.CurrentUser, 9001, (short) 3, message);
			  oSession = null;
			  return;
			}

			// Get client IP Address to save into the Session
			oSession.IpAddress = this.Context.GetClientIpAddress();

			// User has been login successfully ---  Do not remove
			Session[spSession.SESSION_CONST] = oSession;

			// The session is stored before these redirects so the change-password page can find
			// the user; Redirect with false lets the response finish, and the return skips the
			// rest of the handler.
			if (ShouldChangePassword)
			{
			  Session["ChangePasswordo.aspx_IntialMessage"] = GetSystemMessage("frmTitleDefault_aspxMsgMustChangePassword", false);
			  Response.Redirect("changepassword.aspx", false);
			  return;
			}

			// A reset marks the user as not authenticated but OTP-verified for the reset page and
			// passes the typed name and the PIN-change message through Session.
			if (ResettingPassword) 
			{
			  Session["ChangePasswordo.aspx_UserNotAuthed"] = true;
			  Session["ChangePasswordo.aspx_OtpVerified"] = true;
			  Session["ChangePasswordo.aspx_IntialMessage"] = GetSystemMessage("frmTitleDefault_aspxMsgMustChangePin", false);
			  Session["ChangePasswordo.aspx_IntialUser"] = tbxUser_Name.Text;
			  Response.Redirect("changepasswordo.aspx", false);
			  return;
			}

			// Check if second factor check is required
			if ((oSession.OtpValidated || BypassMFA))
			{
			  if (oSession.CurrentUser.BypassMFA)
			  {
				this.WriteAuditRecord(oSession.CurrentUser, 0, (short) 0, GetSystemMessage("frmTitleDefault_aspxMsgLoginBypassMFA", false));
			  }

			  // Check if the user has no two-factor authentication method enabled.
			  if (is2FaRequired == 1)
			  {
				string msg2 = GetSystemMessage("frmTitleDefault_aspxMsgLoginNoTwoFactorLoginAuth", false);
				msg2 = AppendIpAddress(msg2);
				WriteAuditRecord(oSession.CurrentUser, 0, (short) 3, msg2);
			  }

			  message = GetSystemMessage("frmTitleDefault_aspxMsgLoginOK", false);
			  message = AppendIpAddress( message );
			  WriteAuditRecord( oSession.CurrentUser, 0, (short) 0, message );
			  // StartMainPage redirects with endResponse true, which throws ThreadAbortException;
			  // the catch below rethrows it.
			  StartMainPage();
			}
			// Activate 2FA Authentication
			else
			{
			  // "1" marks that the first factor has passed; from now on IsFirstFactor is false,
			  // the FIDO texts switch to security-key wording, and CheckSessionState shows the OTP
			  // controls.
			  Session[_2FaMode] = "1";
			  message = GetSystemMessage("frmTitleDefault_aspxMsgCompleteLoginWithSecondFactor", false);
			  lblLeftContent.Text = GetSystemMessage("frmTitleDefault_aspxLeftContentIntro2fa", true);
			  //Hide the forgotten password link
			  hplForgotPassword.Visible = false;
			  DisplayErrorMsg(phErrorMsgBox, message, System.Drawing.Color.White, false);
			  bool hasFidoDevices = SyleLioConfiguration.IsFidoSecondFactorEnabled();
			  btnUseFidoToken.Visible = hasFidoDevices;
			  btnUseFidoToken.Value = GetSystemMessage("frmTitleEnterOTP_aspxButtonUseSecurityKey", false);
			  chkAlwaysUseFidoSecurityKey.Text = GetSystemMessage("frmTitleLogin_aspxAlwaysUseSecurityKey", false);
			  chkAlwaysUseFidoSecurityKey.Visible = hasFidoDevices;
			  CheckSessionState();
			}
		  }
		}
		catch(ThreadAbortException)
		{
		  // Rethrown so that the abort raised by Response.Redirect(..., true) is not reported and
		  // audited as a login error by the general catch.
		  throw;
		}
		catch(Exception ex)
		{
		  string message = ex.Message;
		  DisplayErrorMsg(phErrorMsgBox, message, System.Drawing.Color.Red, false);
		  message = AppendIpAddress( message );
		  // Any other failure is shown with its exception message and audited with the caller's
		  // address appended.
		  WriteAuditRecord(oSession.CurrentUser, 9001, (short)3, message );
		}
	  }  // <-- End btnLogin_Click() - - -
	  
	  /// <summary> 
	  /// Check whether the account may log in under the authentication policy and mark the session when no second factor is needed
	  /// </summary>
	  /// <param name="ospSession"></param>
	  /// <param name="is2FaRequired"></param>
	  protected bool SeeIfAccountRequiresLoginMfa(spSession ospSession, int is2FaRequired)
	  {
		// Both device checks treat a null or empty device list as no devices.
		bool DoesUserHave2faDevices = AnyDevices(ospSession.CurrentUser);
		bool DoesUserHaveEnabled2faDevices = AnyEnabledDevices(ospSession.CurrentUser);

		// Example under policy 0: a user whose devices are all disabled gets OtpValidated true and
		// logs in with the password alone.
		switch (is2FaRequired)
		{
		  // Policy 1 always marks the session validated, so no user on this setting is asked for a
		  // second factor.
		  case 1:               // Option #1: Do not prompt for MFA On Login 
			ospSession.OtpValidated = true;
			break;
		  case 0:               // Option #0: Let User Decide - If user has Enabled MFA Options, then prompt for MFA
			if (!DoesUserHaveEnabled2faDevices) ospSession.OtpValidated = true;
			break;
		  // Policy 2 also checks whether the login continues an onboarding visit, meaning
		  // QuickStartPage is activate.aspx or register.aspx with non-empty parameters.
		  case 2:               // Option #2: MANDATE MFA - Prompt user to risgister MFA options if not Registered                    
			bool isOnboarding = false;
			string quickStartPage = Session["QuickStartPage"] != null ? Session["QuickStartPage"].ToString() : String.Empty;
			string quickStartParameters = Session["QuickStartParameters"] != null ? Session["QuickStartParameters"].ToString() : String.Empty;

			if (!quickStartPage.IsNullOrEmpty() && !quickStartParameters.IsNullOrEmpty())
			{
			  if ( quickStartPage.Equals("activate.aspx") || quickStartPage.Equals("register.aspx") ) isOnboarding = true;
			}
			// Under policy 2 a user with no registered devices passes without a second factor; the
			// onboarding check only matters for a single enabled device.
			if (! DoesUserHave2faDevices)
			{
			  ospSession.OtpValidated = true;
			}
			else if (DoesUserHaveEnabled2faDevices)
			{
			  // Exactly one enabled-state device during onboarding can skip the second step: a
			  // valid hard token, or a valid soft token that is not pending activation. Everyone
			  // else with an enabled device is asked for it.
			  if (ospSession.CurrentUser.Devices.Length == 1)
			  {
				if (ospSession.CurrentUser.Devices[0].IsDeviceValidHardToken() && isOnboarding)
				{
				  ospSession.OtpValidated = true;
				}
				else if ((ospSession.CurrentUser.Devices[0].IsDeviceValidSoftToken()) && (ospSession.CurrentUser.Devices[0].ActivationStatus != (int)(Constants.DeviceActivationStatuses.PendingActivation)) && isOnboarding)
				{
				  ospSession.OtpValidated = true;
				}
			  }
			  break;
			}
			else // Users has MFA methods, but none of them are Enabled - then bypass MFA
			{
			  // Registered devices that are all disabled make this false, and btnLogin_Click
			  // rejects the login as a policy violation.
			  return false;
			}
			break;
		}
		// Every other case, including policy values outside 0 to 2, returns true with OtpValidated
		// left as it was.
		return true;
	  }
	  protected void btPush_Click(object sender, ImageClickEventArgs e)
	  {
		if (!(CheckSessionState())) return;
		// SendPush waits for the push answer within this same request and redirects on approval.
		SendPush(Constants.SendPushMessageDeliveryMethods.Push);
	  }

	  protected void btSendSMSOTP_Click(object sender, ImageClickEventArgs e)
	  {
		if (!(CheckSessionState())) return;
		// SMS delivery needs a cell phone number on file; without one an error is shown and
		// nothing is sent.
		if (m_ospSession.CurrentUser.CellPhone.IsNullOrEmpty())
		{
		  DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleDefault_aspxMsgNoCellPhone", false), System.Drawing.Color.Red, false);
		  return;
		}
		SendOtp(Constants.SendOtpDeliveryMethods.Sms);
	  }

	  protected void btSendVoiceOTP_Click(object sender, ImageClickEventArgs e)
	  {
		if (!(CheckSessionState())) return;
		// Voice OTP uses the same cell phone number as SMS and is refused the same way when it is
		// missing.
		if (m_ospSession.CurrentUser.CellPhone.IsNullOrEmpty())
		{
		  DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleDefault_aspxMsgNoCellPhone", false), System.Drawing.Color.Red, false);
		  return;
		}
		SendOtp(Constants.SendOtpDeliveryMethods.Voice);
	  }

	  protected void btSMSPush_Click(object sender, ImageClickEventArgs e)
	  {
		if (!(CheckSessionState())) return;
		if (m_ospSession.CurrentUser.CellPhone.IsNullOrEmpty())
		{
		  DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleDefault_aspxMsgNoCellPhone", false), System.Drawing.Color.Red, false);
		  return;
		}
		// PushSms is one of the two methods for which SendPush waits for the user's answer.
		SendPush(Constants.SendPushMessageDeliveryMethods.PushSms);
	  }

	  protected void chkAlwaysUseFidoSecurityKey_CheckedChanged(object sender, EventArgs e)
      {
		// The cookie name follows the current step, so the choice for passwordless login and the
		// choice for second factor are stored separately.
		string cookiename = IsFirstFactor 
						    ? "AlwaysUseFidoPasswordless" 
						    : "AlwaysUseFidoSecondFactor" ;
		if (chkAlwaysUseFidoSecurityKey.Checked)
		{
		  if (Request.Cookies[cookiename] != null)
		  {
		    // The request cookie is also updated so that Page_PreRender, later in the same
		    // request, sees the new value when it sets the checkbox.
		    Request.Cookies[cookiename].Value = "true";
		  }
		  Response.Cookies[cookiename].Value = "true";
		}
		else
		{
		  if (Request.Cookies[cookiename] != null)
		  {
		    Request.Cookies[cookiename].Value = "false";
		  }
		  Response.Cookies[cookiename].Value = "false";
		  // Unchecking writes "false" with yesterday's expiry, which makes the browser delete the
		  // cookie instead of keeping a false value.
		  Response.Cookies[cookiename].Expires = DateTime.Now.AddDays(-1d);
		}
      }

	  protected void chkRemember_CheckedChanged(object sender, EventArgs e)
      {
      
      }

	  protected void hplForgotPassword_Click(object sender, EventArgs e)
      {
        // Note: Session is being moved. It is being captured in session for consumption by the forgotPassword.aspx page.
        Session["forgotpassword.aspx_DomainName"] = Session["DomainName"];
        // The forgot-password page reads the domain and partner from these page-specific keys;
        // Redirect with true ends the response.
        Session["forgotpassword.aspx_PartnerId"] = Session["PartnerId"];
        Response.Redirect("forgotpassword.aspx", true);
      }
      
      
      ////////////////////////////////////////////
      // Private Functions 
      ////////////////////////////////////////////
      private static bool AnyEnabledDevices(User currentUser)
      {
        if (!AnyDevices(currentUser))
        {
          return false;
        }
        // True when at least one device's status equals the Enabled status code; devices in any
        // other status do not count.
        return currentUser.Devices.Any(token => token.Status == (int)Constants.DeviceStatusCodes.Enabled);
      }

      private static bool AnyDevices(User currentUser)
      {
        if (currentUser.Devices == null)
        {
          return false;
        }
        // Null and empty device arrays both count as no devices.
        return currentUser.Devices.Length != 0;
      }
      
      private bool CheckSessionState()  // Determine whether payload has been stored in SESSION object and either display login control or NexGenOTP controls
      {
        // Same test as IsFirstFactor: the credential form is shown unless both the session object
        // and the 2FA mode are set.
        if( (Session[spSession.SESSION_CONST] == null) || (Session[_2FaMode] == null) )
        {
          tbxDomain_Name.Enabled  = true;
          tbxUser_Name.Enabled    = true;
          tbxPassword.Visible     = true;
          lblPassword.Visible     = true;

          btnLogin.Text           = GetSystemMessage( "GEN_ButtonLogin", false);
          OtpOptions.Visible      = false;
          // Besides resetting the form, the false branch shows the prompt to enter credentials,
          // which is what the OTP buttons show when clicked too early.
          DisplayErrorMsg(phErrorMsgBox, "Enter your login credentials", System.Drawing.Color.White, false);
          return false;
        }
        else
        {
          tbxDomain_Name.Enabled  = false;
          tbxUser_Name.Enabled    = false;
          tbxPassword.Visible     = false;
          lblPassword.Visible     = false;
          
          // In the second step the username is locked, the password hidden and the main button
          // relabelled for OTP validation, while the OTP delivery options appear.
          btnLogin.Text           = GetSystemMessage("frmTitleDefault_aspxButtonValidateOTP", false);
          OtpOptions.Visible      = true;
          return true;
        }  
      }
      
      private void FindPartnerSettings(out string endPoint, out Constants.AuthenticationDirectory endPointType)
      {
        endPoint = String.Empty;
        endPointType = Constants.AuthenticationDirectory.None;
        // Each lookup has its own try, so a failure of one keeps its default (None or an empty
        // endpoint) without affecting the other.
        try
        {
          endPointType = SyleLioConfiguration.GetDirectoryEndpointType();
        }
        catch (Exception)
        {}

        try
        {
          endPoint = GetDirectoryEndpoint();
        }
        catch (Exception)
        {}
      }

	  private static string GetDirectoryEndpoint()
	  {
	    string result = String.Empty;

		try
		{
		  // A missing or unreadable Server.DirectoryEndpoint setting gives an empty string instead
		  // of an exception.
		  result = SyleLioConfiguration.GetWebConfigSetting("Server.DirectoryEndpoint");
		}
		catch(Exception)
		{}

		return result;
	  }  // <-- End  GetDirectoryEndpoint() - - -

      private static bool GetUseUpn()
      {
        try
        {
		  string answer = SyleLioConfiguration.GetWebConfigSetting("Server.UseUpn");
		  if (!answer.IsNullOrEmpty())
		  {
			// Only "Y", "TRUE" or "1", in any letter case, turn UPN lookup on; every other value
			// and any read error mean false.
			if ((answer.Equals("Y", StringComparison.OrdinalIgnoreCase)) || ((answer.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) || (answer.Equals("1", StringComparison.OrdinalIgnoreCase))))
			{
			  return true;
			}
		  }
        }
        catch(Exception)
        {}
        return false;
      }

      private static int Is2FaRequired()
      {
        int result = -1;

        //Get value from web.config
		string val = SyleLioConfiguration.GetWebConfigSetting("Server.2FARequired");

		// An unset policy means 0, letting each user's enabled devices decide.
		if (val.IsNullOrEmpty())
		{
		  return 0;
	    }
		
	    try
	    {
	      // A value that is not a whole number leaves -1; for example "abc" gives -1 and "3" gives
	      // 3, and Is2FaOptionValid rejects both.
	      result = Convert.ToInt32( val );
	    }
	    catch(Exception)
	    {}

        return result;
      }  // <-- End  Is2FaRequired() - - -

      private static bool Is2FaOptionValid()
      {
        int is2FaRequired = Is2FaRequired();
        // Only 0, 1 and 2 are accepted, the three policies handled in
        // SeeIfAccountRequiresLoginMfa.
        return ((is2FaRequired == 1) || (is2FaRequired == 0) || (is2FaRequired == 2));
      }
	  
	  private static bool IsSystemConfigured()
	  {
	    // When subdomains are allowed the company account setting is not checked at all.
	    if (SyleLioConfiguration.AllowSubdomains()) return true;

		string val = SyleLioConfiguration.GetWebConfigSetting("Server.CompanyAccount"); 

		// Otherwise the company account must be set and differ from the literal "yourco"
		// placeholder value.
		if (val.IsNullOrEmpty()) return false;
		else return (!val.Equals("yourco"));
	  }

	  private bool IsThereFido2Devices(spSession ospSession)
	  {
	    bool bResult = false;

	    AuthServerRestApi svc = GetAuthServerApi(this.Context);

	    // Check for existence of FIDOU2F Token type
	    try
	    {
	      if (ospSession.CurrentUser != null)
	      {
	        string u2fAppName = SyleLioConfiguration.GetWebConfigSetting("Server.AppId");
	        // Keys are requested for the logged-in user under the application ID from
	        // Server.AppId.
	        U2FKeys[] keys = svc.GetKeys(ospSession.CurrentUser.LoginName, string.Empty, u2fAppName);
	        // Counts as having keys only when the call reported no error and returned at least
	        // one; any exception also gives false.
	        if ((svc.ErrorCode == 0) && (keys != null) && (keys.Length > 0))
	        {
	          bResult = true;
	        }
	      }
	    }
	    catch (Exception)
	    {}
	    return bResult;
	  }

	  private void SendOtp(Constants.SendOtpDeliveryMethods delivery)
	  {
	    try
		{
		  // The server sends the OTP by the chosen method; the user then types it and submits it
		  // through btnLogin_Click.
		  if (!GetAuthServerApi(this.Context).SendOtp(m_ospSession.CurrentUser.LoginName, delivery))
		  {
		    string strSendOTPFailed = GetSystemMessage("frmTitleDefault_aspxMsgSendOTPFailed", false);
		    DisplayErrorMsg(phErrorMsgBox, strSendOTPFailed, System.Drawing.Color.Red, false);
		  }
		  else
		  {
		    DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleDefault_aspxMsgSendOTPSend", false), System.Drawing.Color.Green, false);
		  }
		}
		catch(Exception ex)
		{
		  string message = ex.Message;
		  // Any exception shows the message keyed frmTitleDefault_aspxMsgNoEmail, whatever the
		  // delivery method, and the exception text goes only to the audit record.
		  DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleDefault_aspxMsgNoEmail", false), System.Drawing.Color.Red, false);
		  message = AppendIpAddress( message );
		  this.WriteAuditRecord(m_ospSession.CurrentUser, 9001, (short)3, message );
		}
	  }

	  private static string GetHelpfulMessage(AuthServerRestApi api)
	  {
	    // Starts from the server's own error text and adds a hint for two codes. For example, 9998
	    // with an empty ErrorMsg gives "Cannot connect to MFA endpoint:" followed by the endpoint,
	    // with no leading space.
	    string result = api.ErrorMsg;
	    switch (api.ErrorCode)
	    {
	        case 9131:
				if (!String.IsNullOrEmpty(api.ErrorMsg)) result += " ";
				result += "This api request is not permitted with the application key you are using. Enable this capability for this key.";
	            break;
	        case 9998:
				if (!String.IsNullOrEmpty(api.ErrorMsg)) result += " ";
				result += "Cannot connect to MFA endpoint:" + api.EndPoint;
	            break;
	    }
	    return result;
	  }

	  private bool WaitOnPush(AuthServerRestApi svc, string pushToken, Constants.SendPushMessageDeliveryMethods del, bool trace, out string message)
	  {
		message = string.Empty;
		// Polls the server with the push token as the OTP value: 0 returns true, 9116 waits one
		// second and asks again, and any other code sets a message and returns false.
		while (true)
		{
		  bool valOtp = svc.ValidateOtp(m_ospSession.CurrentUser.LoginName, pushToken, null);

		  // With trace set, every poll is audited with the server's code and helpful message.
		  if (trace) WriteAuditRecord(m_ospSession.CurrentUser.LoginName, 9001, (short) 3, $"SendJsonPush() user:{m_ospSession.CurrentUser.LoginName} Calling ValidateJsonOtp() Response valOtp:{valOtp} errorCode:{svc.ErrorCode} errorMessage:{GetHelpfulMessage(svc)} ");

		  if (svc.ErrorCode == 0) return true;

		  switch (svc.ErrorCode)
		  {
			case 9116:
			  message = "Push authentication has not been approved yet.";
			  // The loop keeps polling once per second for as long as the server keeps returning
			  // 9116.
			  Thread.Sleep(1000);
			  // wait a second and try again
			  continue;
			case 9111:
			  // 9111 gets an expiry message that asks the user to send again, worded for voice or
			  // push depending on the delivery method.
			  message = (del == Constants.SendPushMessageDeliveryMethods.Voice) ? "Voice authentication expired. Try sending again." : "Push authentication expired. Try sending again.";
			  break;
			case AuthServerRestApi.AuthServerApiRestError:
			  message = "NetworkError";
			  break;
			default:
			  message = (del == Constants.SendPushMessageDeliveryMethods.Voice) ? $"Voice authentication failed. Code:{svc.ErrorCode}" : $"Push authentication failed. Code={svc.ErrorCode}";
			  break;
		  }

		  if (trace) WriteAuditRecord(m_ospSession.CurrentUser.LoginName, 9001, (short) 3, $"SendJsonPush() Waiting on response has completed. user:{m_ospSession.CurrentUser.LoginName} errorCode:{svc.ErrorCode} errorMessage:{GetHelpfulMessage(svc)} ");

		  break;
		}

		return false;
	  }

	  private void SendPush(Constants.SendPushMessageDeliveryMethods deliveryMethod)
	  {
		try
		{
		  string strAccountName = SyleLioConfiguration.PushAccountName;
		  string strAppUrl = SyleLioConfiguration.PushRelyingPartyAppAuthURL;

		  // The push is sent and, for Push and PushSms, waited on within this request, so the
		  // click does not return until the user answers or the server reports an error.
		  AuthServerRestApi svc = GetAuthServerApi(this.Context);
		  
		  string pushToken;
		  if (!svc.SendPushMessage(m_ospSession.CurrentUser.LoginName, deliveryMethod, m_ospSession.CurrentUser.LoginName, m_ospSession.CurrentUser.LoginName, strAccountName, "Login", strAppUrl, out pushToken))
		  {
			string strSendPushQuestionFailed = (deliveryMethod == Constants.SendPushMessageDeliveryMethods.PushSms) ? GetSystemMessage("frmTitleDefault_aspxMsgSendPushQuestionFailed", false) : GetSystemMessage("frmTitleDefault_aspxMsgSendPushSmsQuestionFailed", false);
			DisplayErrorMsg(phErrorMsgBox, strSendPushQuestionFailed, System.Drawing.Color.Red, false);
		  }
		  else
		  {
			// Only Push and PushSms are waited on; other methods, such as Voice, return after a
			// successful send.
			if ((deliveryMethod == Constants.SendPushMessageDeliveryMethods.PushSms) || (deliveryMethod == Constants.SendPushMessageDeliveryMethods.Push))
			{
			  string message;
			  if (!WaitOnPush(svc, pushToken, deliveryMethod, true, out message))
			  {
				DisplayErrorMsg(phErrorMsgBox, message, System.Drawing.Color.Red, false);
			  }
			  else
			  {
				DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleDefault_aspxMsgSendOTPSend", false), System.Drawing.Color.Green, false);
				message = AppendIpAddress( GetSystemMessage("frmTitleDefault_aspxMsgLoginOK", false) );
				WriteAuditRecord(m_ospSession.CurrentUser, 0, (short) 0, message );
				// The success path matches ValidateOtp: the session is validated, the 2FA mode is
				// cleared and StartMainPage redirects.
				m_ospSession.OtpValidated = true;
				Session[_2FaMode]         = null;
				StartMainPage();
			  }
			}
		  }
		}
		catch(ThreadAbortException)
		{
		  // Rethrown so that the redirect abort from StartMainPage is not treated as a send
		  // failure.
		  throw;
		}
		catch(Exception ex)
		{
		  string message = ex.Message;
		  DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleDefault_aspxMsgNoEmail", false), System.Drawing.Color.Red, false);
		  message = AppendIpAddress( message );
		  WriteAuditRecord(m_ospSession.CurrentUser, 9001, (short)3, message );
		}
	  }  // <-- End SendPush() - - -

      private void ShowFidoScriptBlock()
      {

        StringBuilder sbFidoScript = new StringBuilder();

        //Create Fido script block
        sbFidoScript.Append("<script type=\"text/javascript\">\n");

        // The script declares page-level variables for the FIDO front-end script.
        sbFidoScript.Append("  var FidoActive=true;\n");

        // The first factor requires user verification and always offers the FIDO button; the
        // second factor does not require it and offers the button only when the user has
        // registered keys.
        if (IsFirstFactor)
        {
          // For 1FA set these values
          sbFidoScript.Append("  var RequireFidoUserVerification=true;\n");
          sbFidoScript.Append("  var showUseFidoBtn=true;\n");
        }
        else
        {
          // For 2FA set these values
          sbFidoScript.Append("  var RequireFidoUserVerification=false;\n");
          // The bool is lower-cased so it becomes a script literal, for example "var
          // showUseFidoBtn=false;".
          sbFidoScript.Append("  var showUseFidoBtn=").Append(IsThereFido2Devices((spSession) Session[spSession.SESSION_CONST]).ToString().ToLower()).Append(";\n");
        }

        sbFidoScript.Append("</script>");

        //Register script to be rendered with markup
        ClientScript.RegisterClientScriptBlock(this.GetType(), "ShowSign", sbFidoScript.ToString());
 
      }

	  private void StartMainPage()
	  {
	    // Check if the user has a redirect set
	    string quickStartPage = Session["QuickStartPage"] != null ? Session["QuickStartPage"].ToString() : String.Empty;
		// A stored quick-start page takes priority over main.aspx; its parameters are appended
		// after "?" when present.
		if (!quickStartPage.IsNullOrEmpty())
		{
		  string quickStartParameters = Session["QuickStartParameters"] != null ? Session["QuickStartParameters"].ToString() : String.Empty;
		  if (!quickStartParameters.IsNullOrEmpty())
		  {
			quickStartPage += "?" + quickStartParameters;
		  }
		  // Both entries are cleared before the redirect, so the quick-start target is used once
		  // only.
		  Session["QuickStartPage"] = null;
		  Session["QuickStartParameters"] = null;
		  // Redirect with true throws ThreadAbortException, so the return below is never reached.
		  Response.Redirect(quickStartPage, true);
		  return;
		}
		// Otherwise, go to the standard main page
	    else 
	    {
	      // Without a quick-start page every completed login lands on main.aspx.
	      Response.Redirect("main.aspx", true);
	    }
	  }  // <-- End StartMainPage() - - -

	  private void TurnOffPushMode()
	  {
		// Re-enables and empties the OTP box and forgets the SMS push state, so the next attempt
		// starts from a plain typed OTP.
		tbxOTP.Enabled = true;
		tbxOTP.Text = string.Empty;
		Session["SmsPushQuestionInProgress"] = null;
		Session["SmsPushAuthUserReqId"] = null;
	  }
      
      ////////////////////////////////////////////
      // ValidateOtp()
      ////////////////////////////////////////////

      private void ValidateOtp()
      {
	    // Validate OTP value on second authentication form
	    string strOtp = tbxOTP.Text.Trim();
	    // The request ID stored for an SMS push answer is read here, defaulting to an empty
	    // string.
	    string strSmsPushAuthUserReqId = (Session["SmsPushAuthUserReqId"] != null) ? Session["SmsPushAuthUserReqId"].ToString() : String.Empty;

	    //Check whether password field is to have SMS push message echo'ed to authentication page
        if( (_smsPushQuestionInProgress == true) && (! strSmsPushAuthUserReqId.IsNullOrEmpty()) )
        {
          // When a push question is in progress and an ID is stored, the ID replaces the typed
          // text as the value sent for validation, and the flag is used once.
          _smsPushQuestionInProgress = false;
          strOtp = strSmsPushAuthUserReqId;
        }

	    // Set up & instantiate new call
		AuthServerRestApi svc = GetAuthServerApi(this.Context);

		// Check error response code from POST method
		if (svc.ValidateOtp(m_ospSession.CurrentUser.LoginName, strOtp, string.Empty))
		{
		  // On success the login is audited with the caller's address, the session is marked
		  // validated, the 2FA mode is cleared, and StartMainPage redirects.
		  string message = GetSystemMessage("frmTitleDefault_aspxMsgLoginOK", false);
		  message = AppendIpAddress( message );
		  this.WriteAuditRecord(m_ospSession.CurrentUser, 0, (short) 0, message );
        
		  m_ospSession.OtpValidated = true;      
          Session[_2FaMode]         = null;
	      StartMainPage();
		}
		else
		{
         
		  // An unanswered push (9116) keeps the push state, so the user can submit again after
		  // approving on the device.
		  if ((Session["SmsPushQuestionInProgress"] != null) && (svc.ErrorCode == 9116))
		  {
			DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleDefault_aspxMsgPushNotAuthenticated", false), System.Drawing.Color.Red, false);
			return;
		  }
		  else
		  {
			DisplayErrorMsg(phErrorMsgBox, (Session["SmsPushQuestionInProgress"] != null) ? GetSystemMessage("frmTitleDefault_aspxMsgPushNotAuthenticated", false) : GetSystemMessage("frmTitleDefault_aspxMsgOTPInvalid", false), System.Drawing.Color.Red, false);
		  }
          // Any other failure resets the push state and keeps the OTP button label for another
          // try.
          TurnOffPushMode();
		  btnLogin.Text = GetSystemMessage("frmTitleDefault_aspxButtonValidateOTP", false);
		}

	  }  // <-- End ValidateOtp() - - -
      
     
      /// <summary>
      /// Check to see if The user is throttled, if blocked, end authentication, otherwise, validate
      /// the session token, instantiate Session object, and set to main.aspx
      /// </summary>
      /// <param name="sender"></param>
      /// <returns></returns>
      private bool ValidateSessionToken(object sender)
      {
        // Returns false without a Control sender, so the check only runs when the page itself
        // raises Load.
        Control ctl = sender as Control;
        if (ctl == null) return false;

        //On page load, check for presence of random session token that should have been previously generated. If it exists,
        //use it to identify/create the **SESSION object.
        //Check for sessionToken
        string sessionToken = ctl.Page.Request.QueryString["sessionToken"];
  
        // A sessionToken in the query is looked up as a mobile session; an unknown token falls
        // back to the normal login form.
        if (!String.IsNullOrEmpty(sessionToken))
        {
          AuthServerRestApi svc  = GetAuthServerApi(this.Context);
          Partner acct = svc.FindAccountByMobileSessionToken(sessionToken);
  
          if (acct != null)
          {
            spSession oSession  = new spSession();
  
  
            //Get partner settings
            Constants.AuthenticationDirectory endPointType;
            string endPoint;
            FindPartnerSettings(out endPoint, out endPointType);
  
            oSession.Initialize();
            oSession.DirAuthType = (int) endPointType;

            // The user is found by the account's username, with no password step, because the
            // token already identifies them.
            oSession.CurrentUser  = svc.FindUser(acct.Username, true);
            oSession.SessionToken = sessionToken;

            // Check if account is disabled
            if ((!oSession.CurrentUser.Enabled).Value)
            {
              string message = GetSystemMessage("frmTitleDefault_aspxMsgLoginFailedAcctDisabled", false);
              DisplayErrorMsg(phErrorMsgBox, message, System.Drawing.Color.Red, false);
              message = AppendIpAddress(message);
              WriteAuditRecord(oSession.CurrentUser, 9001, (short) 3, message);
              // A disabled account is refused and audited, and the normal form then loads.
              return false;
            }

            // Check if user is allowed to login, depends on whether they have 2FA enabled or not
            // Capture user data, Set up search details
            oSession.PartnerId         = oSession.CurrentUser.PartnerId;
            oSession.DateFormat        = Thread.CurrentThread.CurrentUICulture.DateTimeFormat.ShortDatePattern;
            oSession.TimeFormat        = Thread.CurrentThread.CurrentUICulture.DateTimeFormat.LongTimePattern;
  
            // The token login counts as fully authenticated, so no second factor is asked for.
            oSession.OtpValidated      = true;
  
            // Get client IP Address to save into the Session
            oSession.IpAddress = this.Context.GetClientIpAddress();
  
            // User has been login successfully ---  Do not remove
            Session[spSession.SESSION_CONST] = oSession;
            // Clearing the logged-out flag lets Page_PreRender restore the FIDO checkbox from its
            // cookie again.
            this.Session["UserLoggedOut"] = false;	
			StartMainPage();
			// True tells Page_Load to stop, although StartMainPage normally ends the response
			// before this line.
			return true;
          }
        }
        return false;
      }
      
      /// <summary>
      /// The FIDO server session token is used in the front end javascript for FIDO authentication
      /// </summary>
      /// <returns></returns>
      [WebMethod(EnableSession = true)]
      public static string CreateFidoServerSessionToken()
      {
          // Callable from page script because session access is enabled; it returns the token
          // stored at login, so it needs a logged-in spSession in Session.
          var session = (spSession)HttpContext.Current.Session[spSession.SESSION_CONST];
          return session.SessionToken;
      }

	  protected void btVoicePush_Click(object sender, ImageClickEventArgs e)
	  {
		if (!(CheckSessionState())) return;
		// SendPush sends the voice message and returns after the send without waiting for an
		// answer.
		SendPush(Constants.SendPushMessageDeliveryMethods.Voice);
	  }
	}  // <-- End class _default
}  // <-- End Namespace BellaFen
