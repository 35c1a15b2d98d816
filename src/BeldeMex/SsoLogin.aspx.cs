/*
 * Runs an identity-provider login page in two steps: the first checks domain, username and
 * password against the configured directory, and the second checks a one-time code (or a push or
 * FIDO result) before the user is sent on. Page_Load restores the step from ViewState into _state
 * before any click handler runs, and the handlers branch on it. The spSession stored in Session
 * under spSession.SESSION_CONST, together with Session keys such as SAMLRequest, ReturnURL,
 * 2famode and EamSecondFactor, carries the login across requests and into the static web methods
 * at the end. A finished login either auto-posts the pending SAMLRequest to ReturnURL through the
 * SsoBody and SsoPost fields or redirects to a return URL. Two other entry routes skip the
 * password step: a sessionToken query value signs the user straight in, and an Entra EAM context
 * jumps to the second factor for a user matched by login_hint or subject.
 */
using SyleLioClassLib;
using SyleLioClassLib.Models;
using SyleLioClassLib.Authentication;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Crypto;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using System;
using System.Text;
using System.Configuration;
using System.Drawing;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;


namespace BeldeMex
{
    /// <summary>
    /// Each request builds a new page instance, so anything that must last across the password
    /// step, the code step and any push or FIDO round trips is kept in ViewState["LoginState"] and
    /// in Session. Instance fields such as _partnerId start at their defaults on each request and
    /// must be filled again by Page_Load or a handler before they are read.
    /// </summary>
    public class SsoLogin : spCommonPage
    {
        /// <summary>
        /// Current login step for this request. It starts as ValidateLocally (the enum default) and
        /// is reloaded from ViewState["LoginState"] in Page_Load on postback. Because ASP.NET runs
        /// Page_Load before postback event handlers, btnLogin_Click and ValidateInputFields can
        /// branch on it.
        /// </summary>
        private LoginState _state;
        protected HtmlHead Head2;
        protected HtmlForm form1;
        protected ScriptManager ScriptManager1;
        protected HtmlImage ssologo;
        protected HtmlTableCell tdLoginHeader;
        protected HtmlGenericControl divMessageBar;
        protected PlaceHolder phErrorMsgBox;
        protected Label lblDomain;
        protected TextBox tbxDomain;
        protected Label lblUser_Name;
        protected TextBox tbxUser_Name;
        protected HtmlTableRow ValidatePassword;
        protected Label lblPassword;
        protected TextBox tbxPassword;
        protected HtmlTableRow ValidateTwoFactor;
        protected Label lblOTP;
        protected TextBox tbxOTPPassword;
        protected HtmlTableRow AuthOptions;
        protected Label lblAuthOptions;
        protected ImageButton btTapAuthPush;
        protected ImageButton btnEMailOTP;
        protected ImageButton btnSendSMSOTP;
        protected ImageButton btSMSPush;
        protected ImageButton btVoicePush;
        protected ImageButton btnSendVoiceOTP;
        protected Label lblInstructions;
        protected Button btnLogin;
        protected HtmlInputButton btnUseFidoToken;
        protected CheckBox chkAlwaysUseFidoSecurityKey;
        protected HtmlInputButton btnCancelPush;
        protected LinkButton btnForgot;
        protected Label lblCopy;
        protected Label lblBuildDate;
        /// <summary>
        /// HTML for a self-submitting form that carries the stored SAMLRequest to ReturnURL.
        /// PostToSSoService fills it; on requests that do not hand off to the service provider it
        /// stays empty.
        /// </summary>
        public string SsoBody = string.Empty;
        /// <summary>
        /// Script that submits the form in SsoBody. It is filled together with SsoBody by
        /// PostToSSoService and stays empty otherwise.
        /// </summary>
        public string SsoPost = string.Empty;
        /// <summary>
        /// A value of -1 means no partner has been resolved yet, and Get2FaLoginMethods returns an
        /// empty list for it. It is set by ValidateDomain(Connection, string) on a valid domain, by
        /// Page_Load from the session user during the code step, and by TryStartEamSecondFactor.
        /// The credential check, SendOtp and the OTP validation all read it, so one of those
        /// setters must run earlier in the same request.
        /// </summary>
        private int _partnerId = -1;

        /// <summary>
        /// True until both an spSession and the "2famode" flag are in Session. EnterSecondFactor
        /// sets that flag, so a session created by single-factor or token login still counts as
        /// first factor here. The result picks the FIDO cookie name and the user-verification
        /// values that ShowFidoScriptBlock writes.
        /// </summary>
        private bool IsFirstFactor => Session[spSession.SESSION_CONST] == null || Session["2famode"] == null;

        /// <summary>
        /// Writes to the diagnostic trace the two Session values that decide where a finished login
        /// goes: SAMLRequest, which means a post back to the service provider, and ReturnURL, the
        /// redirect or post target. When either value is null, the trace says so.
        /// </summary>
        private void TraceSessionVars()
        {
            SsoUtil.WriteDiagnosticTrace(Session["SAMLRequest"] == null
                ? "SSOLogin.aspx: TraceSessionVars() - Session[SAMLRequest] == null"
                : $"SSOLogin.aspx: TraceSessionVars() - Session[\"SAMLRequest\"]={Session["SAMLRequest"]}");
            SsoUtil.WriteDiagnosticTrace(Session["ReturnURL"] == null
                ? "SSOLogin.aspx: TraceSessionVars() - Session[ReturnURL] == null"
                : $"SSOLogin.aspx: TraceSessionVars() - Session[\"ReturnURL\"]={Session["ReturnURL"]}");
        }
        /// <summary>
        /// Login step kept in ViewState["LoginState"] between postbacks. ValidateLocally expects
        /// domain, username and password. ValidateTwoFactor expects a one-time code for the user
        /// already stored in the session.
        /// </summary>
        public enum LoginState
        {
            ValidateLocally = 0,
            ValidateTwoFactor = 1
        }

        /// <summary>
        /// Order matters here. The captions are localised first. Then a sessionToken query value
        /// can finish the login outright, a failed config check stops the page, and on a first GET
        /// an EAM context can take over. Only after those does the method set up the first-visit
        /// form or, on postback, restore _state and the row visibility. This is how btnLogin_Click
        /// and the send-code handlers see the right step and _partnerId.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  Page_Load() - Entry");
            TraceSessionVars();

            lblUser_Name.Text = GetSystemMessage("frmTitleIdentityProvider_aspxLabelUsername");
            lblOTP.Text = GetSystemMessage("frmTitleIdentityProvider_aspxLabelOTP");
            btnForgot.Text = GetSystemMessage("frmTitleIdentityProvider_aspxLabelForgotPassword");
            lblPassword.Text = GetSystemMessage("frmTitleIdentityProvider_aspxLabelPassword");
            btnUseFidoToken.Value = GetSystemMessage("frmTitleEnterOTP_aspxButtonValidateU2F");
            lblCopy.Text = GetSystemMessage("frmCopyright");
            btnCancelPush.Value = GetSystemMessage("frmTitleEnterOTP_aspxButtonCancelPush");
            lblBuildDate.Text = ssoWebUtil.SetBuildDate();

            lblAuthOptions.Text = "MFA Options:";
            btTapAuthPush.ToolTip = GetSystemMessage("frmTitleEnterOTP_aspxLabelPushAuth");
            btSMSPush.ToolTip = GetSystemMessage("frmTitleEnterOTP_aspxLabelSendSMSPush");
            btnEMailOTP.ToolTip = GetSystemMessage("frmTitleEnterOTP_aspxLabelSendEmail");
            btVoicePush.ToolTip = GetSystemMessage("frmTitleEnterOTP_aspxLabelVoicePush");
            btnSendVoiceOTP.ToolTip = GetSystemMessage("frmTitleEnterOTP_aspxLabelSendVoiceOTP");
            btnSendSMSOTP.ToolTip = GetSystemMessage("frmTitleEnterOTP_aspxLabelSendSMS");

            // The sender is this page. A valid sessionToken has already stored the session and
            // either prepared the SAML post or issued a redirect, so nothing else on the page must
            // run.
            if (ValidateSessionToken(sender))
            {
                SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  Page_Load() ValidateSessionToken()==true ");
                return;
            }

            SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  Page_Load() - Get2FaLoginMethods()");
            TraceSessionVars();

            // Stops before any partner lookup when the config check fails. The bad-config message
            // is then the only thing the user sees.
            if (!SsoUtil.CheckConfigSettings())
            {
                SsoUtil.WriteDiagnosticTrace(
                    "SSOLogin.aspx:  CheckConfigSettings() web.config does not have <appsecrets> set up corretly. Database or encryption keys not set. ");
                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox,
                    GetSystemMessage("frmTitleIdentityProvider_aspxMsgBadConfig"),
                    Color.Red);
                return;
            }

            // The EAM takeover is only tried on the first GET. On later postbacks, the
            // EamSecondFactor session flag checked near the end of this method keeps the
            // locked-field layout instead.
            if (!IsPostBack && TryStartEamSecondFactor())
            {
                SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  Page_Load() - handled as EAM second-factor flow.");
                return;
            }

            // the idp server initiates the login, evaluate login and forward login progress to the service provider
            if (!IsPostBack)
            {
                // Starting a fresh login. The step saved next into ViewState is the default
                // ValidateLocally, so the first postback finds a value and takes the restore
                // branch below rather than the fallback.
                SsoUtil.WriteDiagnosticTrace(
                    "SSOLogin.aspx: IsPostBack() == false. User logging in.");
                TraceSessionVars();

                // just starting login
                // load viewstate with login state
                ViewState["LoginState"] = _state;

                var mode = SsoUtil.GetSingleTenantMode();
                // A single-tenant mode value wins over the d query value. Example: with mode empty
                // and ?d= Acme, the domain becomes "acme" after Trim and ToLower. With mode
                // "beta", d is ignored completely.
                if (!Request.QueryString["d"].IsNullOrEmpty() || !mode.IsNullOrEmpty())
                {
                    SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx: User logging in for Request.QueryString[\"d\"] = " +
                                                 Request.QueryString["d"] + " singleTenant=" + mode + ".");

                    string domain;
                    if (!mode.IsNullOrEmpty()) domain = mode;
                    else domain = Request.QueryString["d"].Trim().ToLower();

                    SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx: User logging in domain=" + domain + ".");

                    // make sure domain is valid
                    if (!ValidateDomain(domain))
                    {
                        // The string overload of ValidateDomain has already shown its message and
                        // written its audit entry. Passing true to Redirect ends the response, so
                        // the return below is only a guard.
                        Response.Redirect("blank.aspx", true);
                        return;
                    }

                    tbxDomain.Text = domain;
                    // Remembered so that a later visit without d, or a return from the
                    // forgot-password page, refills the domain box.
                    Session["save_domain"] = domain;
                }
                else
                {
                    // No domain was supplied and no single-tenant mode is set, so the last domain
                    // this session used, if any, is put back into the box.
                    if (!string.IsNullOrEmpty((string)Session["save_domain"]))
                        tbxDomain.Text = (string)Session["save_domain"];
                }

                // In single-tenant mode there is only one domain, so the box and its label are
                // hidden. The text box still holds the mode value for the postback.
                if (!mode.IsNullOrEmpty())
                {
                    tbxDomain.Visible = false;
                    lblDomain.Visible = false;
                }
                
                // On the first-factor form, FIDO means a passwordless passkey. The button and
                // checkbox therefore follow PasswordlessEnabled and use the passkey captions.
                var fido = FidoConfig.PasswordlessEnabled();

                btnUseFidoToken.Visible = fido;
                chkAlwaysUseFidoSecurityKey.Visible = fido;
                chkAlwaysUseFidoSecurityKey.Text = GetSystemMessage("frmTitleLogin_aspxAlwaysUsePasskeyKey");
                btnUseFidoToken.Value = GetSystemMessage("frmTitleEnterOTP_aspxButtonUseFidoPasskeyToken");
                
                // Password reset is only offered when users live in the SyleLio directory, not
                // when credentials are checked against Active Directory or LDAP.
                btnForgot.Visible = SsoUtil.GetDirectoryType() == SsoUtil.DirectoryType.SyleLioId;

            }
            else
            {
                // a subsequent login entry i.e. just entered username and password w any second factors
                // or continue and sent push message

                SsoUtil.WriteDiagnosticTrace(
                    "SSOLogin.aspx: IsPostBack() == true. User is being authenticated.");
                TraceSessionVars();

                // No saved step means the ViewState entry was never written. The page falls back
                // to the password step and leaves control visibility as the markup sets it.
                if (ViewState["LoginState"] == null)
                {
                    // default the page to InitialLogin stage
                    _state = LoginState.ValidateLocally;
                    ViewState["LoginState"] = _state;
                }
                else
                {
                    _state = (LoginState)ViewState["LoginState"];
                    var tPartnerUser = ssoWebUtil.GetSessionPartnerUser(this);


                    // The code-step layout is kept only when a partner user is also in the
                    // session. Copying its PartnerId into _partnerId here is what lets SendOtp and
                    // the OTP check in btnLogin_Click find the partner during this request.
                    if (_state == LoginState.ValidateTwoFactor && null != tPartnerUser)
                    {
                        _partnerId = tPartnerUser.PartnerId;

                        tbxUser_Name.Enabled = false;
                        tbxDomain.Enabled = false;
                        tbxOTPPassword.Visible = true;
                        lblOTP.Visible = true;
                        ValidatePassword.Visible = false;
                        ValidateTwoFactor.Visible = true;
                        AuthOptions.Visible = true;
                    }

                    // the user clicked on the login button before a second factor is needed
                    else
                    {
                        // Reached when the saved step was ValidateLocally or the session user is
                        // gone, for example after the session expired. Both cases reset to the
                        // password form and rewrite ViewState, so the click handler validates
                        // credentials.
                        tbxUser_Name.Enabled = true;
                        tbxDomain.Enabled = true;
                        tbxOTPPassword.Visible = false;
                        lblOTP.Visible = false;
                        ValidatePassword.Visible = true;
                        ValidateTwoFactor.Visible = false;
                        AuthOptions.Visible = false;
                        _state = LoginState.ValidateLocally;
                        ViewState["LoginState"] = _state;
                    }
                }

                // do two factor fido uses external browser ro tap on last page
                // so we still need to set fido enabled in case push auth times out
                var fidoSecondFactor =FidoConfig.SecondFactorEnabled();

                // On postback the checkbox and button switch to the security-key wording,
                // replacing the passkey captions set on the first visit.
                chkAlwaysUseFidoSecurityKey.Text =
                    GetSystemMessage("frmTitleLogin_aspxAlwaysUseSecurityKey");

                btnUseFidoToken.Visible = fidoSecondFactor;
                btnUseFidoToken.Value = GetSystemMessage(
                    "frmTitleEnterOTP_aspxButtonUseFidoToken");

                chkAlwaysUseFidoSecurityKey.Visible = fidoSecondFactor;

                SsoUtil.WriteDiagnosticTrace(
                    $"SSOLogin.aspx:  IsPostBack() == true. User being authenticated. State ={_state}");
            }

            // EAM-driven second-factor flow (no username/password was collected): bind the
            // Entra id_token username and protect it across postbacks.
            if (Session["EamSecondFactor"] != null)
                ApplyEamFieldProtection();

            SetPageTitle();
        }

        /// <summary>
        /// Runs after the click handlers, so the FIDO script and the checkbox reflect the final
        /// step of this request. If a handler already registered RegisterShowSignScriptBlock or
        /// ShowFidoScriptBlock under the same type and "ShowSign" key, ASP.NET keeps that earlier
        /// block and ignores this one.
        /// </summary>
        protected void Page_PreRender(object sender, EventArgs e)
        {

            ShowFidoScriptBlock();

            // use two different cookies for passkey
            var fidoCookieName = IsFirstFactor ? "AlwaysUseFidoPasswordless" : "AlwaysUseFidoSecondFactor";

            bool userLoggedOut;
            // TryParse leaves false for a missing or non-boolean value. Only a parsable true, such
            // as "True" or "true", makes the method return early and leave the checkbox untouched
            // after a logout.
            bool.TryParse(Session["UserLoggedOut"]?.ToString(), out userLoggedOut);
            if (userLoggedOut)
                return;

            // The checkbox is ticked only for the exact cookie value "true". A missing cookie,
            // "false" or "TRUE" all leave it unticked.
            chkAlwaysUseFidoSecurityKey.Checked =
                Request.Cookies[fidoCookieName] != null
                && Request.Cookies[fidoCookieName].Value == "true";
        }

        /// <summary>
        /// Keeps the typed domain in Session so this page can refill it later. The redirect is
        /// called with endResponse true, which stops the rest of the request.
        /// </summary>
        protected void btnForgot_Click(object sender, EventArgs e)
        {
            Session["save_domain"] = tbxDomain.Text;
            Response.Redirect("~/SAML/ForgotPassword.aspx", true);
        }

        /// <summary>
        /// Handles both steps, branching on the _state that Page_Load restored. Password step:
        /// check the inputs, the domain and the credentials, store the spSession, then either
        /// finish with one factor (bypass or partner setting, Administrator role only) or call
        /// EnterSecondFactor. Code step: validate the OTP for the session user, record the AMR,
        /// check password expiry and finish. The push postback script also lands here, because it
        /// posts back as btnLogin. One connection serves the whole call and is closed in finally on
        /// every path.
        /// </summary>
        protected void btnLogin_Click(object sender, EventArgs e)
        {
            var conn = new Connection();
            SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  btnLogin_Click - Entry");

            TraceSessionVars();

            try
            {
                // If the connection cannot be made, the else branch at the end shows the
                // connection's last error instead of any login message.
                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    var interfacePartnerSettings = new InterfacePartnerSettings();

                    // When a required field is blank, ValidateInputFields has already shown the
                    // message and set focus, and control drops to the script registration below.
                    if (ValidateInputFields())
                    {
                        // first try
                        if (_state == LoginState.ValidateLocally)
                        {
                            SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  btnLogin_Click - LoginState.ValidateLocally");

                            // Saved before the credential check so the typed domain survives even
                            // a failed attempt.
                            Session["save_domain"] = tbxDomain.Text;

                            SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  btnLogin_Click - ValidateUser()");

                            // Validates the domain, which sets _partnerId, and then the
                            // credentials. A null result means the reason is already on screen, so
                            // only the client script block is registered.
                            var sessionInfo = AuthenticateUserCredentials(conn);
                            if (sessionInfo == null)
                            {
                                RegisterShowSignScriptBlock(false);
                                return;
                            }

                            // Records "pwd" as the first authentication method. The code step adds
                            // its own entry after a successful OTP check.
                            SsoUtil.RecordAuthMethod(Session, "pwd");

                            SsoUtil.WriteDiagnosticTrace(
                                "SSOLogin.aspx:  btnLogin_Click - oPsso.GetPartnerSsoSettingsByPartnerId()");
                            var interfacePartnerSsoSettings = new InterfacePartnerSsoSettings();
                            var tPartnerSsoSettings =
                                interfacePartnerSsoSettings.GetPartnerSsoSettingsByPartnerId(conn, _partnerId);
                            var allowSingleFactor = false;
                            bool byPassMFA = false;
                            if (null != tPartnerSsoSettings)
                            {
                                // AllowSingleFactor is compared through its text form, so only a
                                // value whose text is exactly "1" turns single factor on.
                                if (tPartnerSsoSettings.AllowSingleFactor.ToString().Equals("1"))
                                    allowSingleFactor = true;
                            }

                            SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  btnLogin_Click - GetSyleLioUserDevice()");

                            TableDevice[] devices = null;
                            SsoUtil.WriteDiagnosticTrace(
                                $"SSOLogin.aspx:  btnLogin_Click - BypassMFA == {sessionInfo.CurrentUser.BypassMFA}");
                            // BypassMFA equal to 1 skips the device lookup. devices then stays
                            // null, which sends the flow into the single-factor branch below.
                            if (sessionInfo.CurrentUser.BypassMFA == 1)
                            {
                                SsoUtil.WriteDiagnosticTrace(
                                    "SSOLogin.aspx:  btnLogin_Click - BypassMFA == true. Setting byPassMFA = true devices=null");
                                byPassMFA = true;
                            }
                            else
                                devices = SsoUtil.GetSyleLioUserDevices(conn, sessionInfo.CurrentUser.Id);

                            // Initialized and stored before branching, so the code-step request
                            // that follows EnterSecondFactor can read the user back from the
                            // session.
                            sessionInfo.Initialize(conn);
                            Session[spSession.SESSION_CONST] = sessionInfo;

                            // Entered when no device list was loaded, either because BypassMFA is
                            // set or because GetSyleLioUserDevices returned null. A non-null list
                            // goes on to EnterSecondFactor at the end of this block.
                            if (null == devices ||
                                ((allowSingleFactor == true || byPassMFA == true) && null == devices))
                            {
                                SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  btnLogin_Click - devices == null");

                                // A single-factor login needs the partner setting or the user
                                // bypass. Without either, the user gets the no-device message at
                                // the end of this block.
                                if (allowSingleFactor == true || byPassMFA == true)
                                {
                                    SsoUtil.WriteDiagnosticTrace(
                                        "SSOLogin.aspx:  btnLogin_Click - allowSingleFactor=true");

                                    // check for administrator
                                    SsoUtil.WriteDiagnosticTrace(
                                        "SSOLogin.aspx:  btnLogin_Click - Is User an Admin?");
                                    var adminRole =
                                        SyleLioUserRoleUtility.GetAdminRole(sessionInfo
                                            .CurrentUser);
                                    // Single-factor access requires the Administrator role. Any
                                    // other role gets the not-authorized message, an audit entry
                                    // and default focus on the username field.
                                    if (adminRole != AdminRoleEnum.Administrator)
                                    {
                                        // NOT AN ADMIN. Reject. Later we'll check for RPP access.
                                        SsoUtil.WriteDiagnosticTrace(
                                            "SSOLogin.aspx:  btnLogin_Click - User is an admin. Reject access.");

                                        var msg = GetSystemMessage(
                                            "PI_LOGIN_FAILED_NOT_AUTHORIZED");
                                        ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, msg, Color.Red);
                                        RegisterShowSignScriptBlock(false);
                                        WriteAuditRecord(sessionInfo.CurrentUser,
                                            AuditResultCode.PartnerLoginFailed.Code,
                                            AuditSeverity.Warning,
                                            AuditAction.IdentityProviderLogin.Id, msg, string.Empty);
                                        form1.DefaultFocus = "tbxUser_Name.Text";
                                        return;
                                    }

                                    SsoUtil.WriteDiagnosticTrace(
                                        "SSOLogin.aspx:  btnLogin_Click - IsPasswordExpired()");
                                    // find partner settings
                                    var tPartnerSettings =
                                        interfacePartnerSettings.FindPartnerSettingsByPartnerId(conn, _partnerId) ??
                                        interfacePartnerSettings.GetDefaultSettings();

                                    // Falls back to the default settings when the partner has none
                                    // of its own. An expired password has already redirected to
                                    // ChangePassword without ending the response, so returning
                                    // here stops the rest from running.
                                    if (IsPasswordExpired(tPartnerSettings, sessionInfo.CurrentUser)) return;

                                    SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  btnLogin_Click - CheckPolicy()");
                                    if (CheckPolicy())
                                    {
                                        // A pending SAMLRequest takes priority over the
                                        // change-password and return-URL paths. PostToSSoService
                                        // only fills SsoBody and SsoPost; it does not redirect.
                                        if (Session["SAMLRequest"] != null)
                                        {
                                            SsoUtil.WriteDiagnosticTrace(
                                                $"SSOLogin.aspx:  POST - {Session["ReturnURL"]}");
                                            PostToSSoService();
                                        }
                                        else
                                        {
                                            // A change-password flow in progress is sent on before
                                            // the session is marked as OTP-validated.
                                            if (Session["ChangePasswordInProgress"] != null)
                                            {
                                                SsoUtil.WriteDiagnosticTrace(
                                                    "SSOLogin.aspx:  CHANGEPASSWORD - ");
                                                Response.Redirect("~/ChangePassword.aspx", false);
                                                return;
                                            }

                                            // The session is marked fully authenticated on this
                                            // redirect path only. The audit text says whether the
                                            // user bypass or the partner policy allowed a single
                                            // factor.
                                            sessionInfo.OtpValidated = true;
                                            WriteAuditRecord(sessionInfo.CurrentUser,
                                                AuditResultCode.Success.Code,
                                                AuditSeverity.Warning,
                                                AuditAction.IdentityProviderLogin.Id,
                                                byPassMFA ? "Bypass MFA was set. Single factor was allowed." :
                                                "User as no assigned devices. Policy allows single factor.",
                                                string.Empty);

                                            if (Session["ReturnURL"] == null)
                                            {
                                                SsoUtil.WriteDiagnosticTrace(
                                                    "SSOLogin.aspx:  Session[ReturnURL] == null");
                                                Session["ReturnURL"] = "~/default.aspx";
                                            }

                                            // The stored ReturnURL goes through
                                            // ssoWebUtil.GetSafeLocalReturnUrl, with
                                            // "~/default.aspx" as the fallback, before it is used.
                                            var returnUrl = ssoWebUtil.GetSafeLocalReturnUrl(Session["ReturnURL"] as string, "~/default.aspx");
                                            SsoUtil.WriteDiagnosticTrace(
                                                $"SSOLogin.aspx:  REDIRECT - {returnUrl}");
                                            Response.Redirect(returnUrl, false);
                                        }

                                        return;
                                    }

                                    var pMsg = GetSystemMessage("frmTitleIdentityProvider_aspxMsgNotPermitted");
                                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, pMsg, Color.Red);
                                    RegisterShowSignScriptBlock(false);
                                    WriteAuditRecord(sessionInfo.CurrentUser,
                                        AuditResultCode.PartnerLoginFailed.Code,
                                        AuditSeverity.Warning,
                                        AuditAction.IdentityProviderLogin.Id, pMsg, string.Empty);
                                    return;
                                }

                                // The user has no device and single factor is not allowed, so the
                                // login is refused and audited as a partner login failure.
                                var msg2 = GetSystemMessage("frmTitleIdentityProvider_aspxMsgNoTwoFactorDevice");
                                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, msg2, Color.Red);
                                RegisterShowSignScriptBlock(false);
                                WriteAuditRecord(sessionInfo.CurrentUser, AuditResultCode.PartnerLoginFailed.Code,
                                    AuditSeverity.Warning,
                                    AuditAction.IdentityProviderLogin.Id, msg2, string.Empty);
                                return;
                            }

                            SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  btnLogin_Click - tDevice != null");

                            // The user has devices and MFA is required. The page switches to the
                            // code step using the connection that is still open.
                            EnterSecondFactor(conn, sessionInfo, interfacePartnerSettings, devices);
                        }
                        else
                        {
                            // two factor
                            RegisterShowSignScriptBlock(false);

                            var interfacePartner = new InterfacePartner();
                            new InterfacePartnerUser();

                            // _partnerId came from the session user in Page_Load. A missing
                            // partner writes ValidateLocally into ViewState, so the next post
                            // starts over with the password form.
                            var tPartner = interfacePartner.GetPartner(conn, _partnerId);
                            if (tPartner == null)
                            {
                                ViewState["LoginState"] = LoginState.ValidateLocally;
                                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, GetSystemMessage("No Partner"),
                                    Color.Red);
                                return;
                            }

                            var tPartnerUser = ssoWebUtil.GetSessionPartnerUser(this);

                            // The session user can be gone after a timeout. The step is reset in
                            // ViewState in the same way as for a missing partner.
                            if (tPartnerUser == null)
                            {
                                ViewState["LoginState"] = LoginState.ValidateLocally;
                                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, GetSystemMessage("No User"),
                                    Color.Red);
                                return;
                            }

                            var authServerApi = new AuthServerApi
                            {
                                AdminAuthRequest = true,
                                IpAddressData = GetIpAddressData(),
                                ApiKeyName = "SyleLioID SAML2 IdP"
                            };

                            // The code is checked against the login name of the session user
                            // rather than against any text box, so the identity cannot change
                            // during the code step.
                            if (!authServerApi.ValidateOtp(conn, tPartner, tPartnerUser.LoginName,
                                tbxOTPPassword.Text))
                            {
                                // A wrong code leaves the step at ValidateTwoFactor, so the user
                                // can retry or request a new code without entering the password
                                // again.
                                var msg = GetSystemMessage("frmTitleIdentityProvider_aspxMsgInvalidOTP");
                                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, msg, Color.Red);
                                return;
                            }
                            else
                            {
                                // The channel recorded by SendOtp ("sms" or "tel") wins. An email
                                // code, or a code read from the device, records the AMR mapped
                                // from the primary device type that EnterSecondFactor saved.
                                // Unknown is used when that session value is not a boxed int.
                                var secondFactorAmr = Session["OtpDeliveryAmr"] as string;
                                if (secondFactorAmr.IsNullOrEmpty())
                                    secondFactorAmr = SamlAuthContextMapper.ResolveChannelAmr(
                                        Session["PrimaryDeviceType"] is int pdt ? (DeviceTypesEnum)pdt : DeviceTypesEnum.Unknown);
                                SsoUtil.RecordAuthMethod(Session, secondFactorAmr);
                                // Cleared so that a later login in the same session does not
                                // inherit this delivery channel.
                                Session["OtpDeliveryAmr"] = null;
                                string okMsg;
                                okMsg = GetSystemMessage("frmTitleIdentityProvider_aspxMsgUserLoggedIn");
                                okMsg = AppendIdentityProviderType(okMsg);
                                okMsg = AppendIpAddress(okMsg);
                                WriteAuditRecord(tPartnerUser, AuditResultCode.Success.Code,
                                    AuditSeverity.Informational,
                                    AuditAction.IdentityProviderLogin.Id, okMsg, string.Empty);

                                // With no target set, the user goes to ChangePassword when that
                                // flow is in progress and to "~/default.aspx" otherwise.
                                if (Session["ReturnURL"] == null)
                                {
                                    SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  Session[ReturnURL] == null");
                                    if (Session["ChangePasswordInProgress"] == null)
                                        Session["ReturnURL"] = "~/default.aspx";
                                    else
                                        Session["ReturnURL"] = "~/ChangePassword.aspx";
                                }

                                // If the session no longer passes the state check, the user is
                                // sent back to this page and the step resets to the password form.
                                if (!ssoWebUtil.CheckSessionState(this))
                                {
                                    Response.Redirect("SSOLogin.aspx", false);
                                    ViewState["LoginState"] = LoginState.ValidateLocally;
                                    return;
                                }

                                ((spSession)Session[spSession.SESSION_CONST]).OtpValidated = true;

                                // find partner settings
                                var tPartnerSettings =
                                    interfacePartnerSettings.FindPartnerSettingsByPartnerId(conn, _partnerId) ??
                                    interfacePartnerSettings.GetDefaultSettings();

                                // The expiry check uses the session user. A redirect to
                                // ChangePassword here happens after OtpValidated has already been
                                // set.
                                if (IsPasswordExpired(tPartnerSettings, tPartnerUser)) return;

                                if (Session["ChangePasswordInProgress"] != null)
                                {
                                    SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  CHANGEPASSWORD - ");
                                    Response.Redirect("ChangePassword.aspx", false);
                                    return;
                                }

                                // Same hand-off rule as in the single-factor path: a pending
                                // SAMLRequest is posted, and otherwise the safe return URL is
                                // used.
                                if (Session["SAMLRequest"] != null)
                                {
                                    SsoUtil.WriteDiagnosticTrace($"SSOLogin.aspx:  POST - {Session["ReturnURL"]}");
                                    PostToSSoService();
                                }
                                else
                                {
                                    var returnUrl = ssoWebUtil.GetSafeLocalReturnUrl(Session["ReturnURL"] as string, "~/default.aspx");
                                    SsoUtil.WriteDiagnosticTrace(
                                        $"SSOLogin.aspx:  REDIRECT - {returnUrl}");
                                    Response.Redirect(returnUrl, false);
                                }

                                return;
                            }
                        }
                    }

                    // Reached when input validation failed or after EnterSecondFactor returned.
                    // The sign script is registered with false, so its autoSignActive stays false.
                    RegisterShowSignScriptBlock(false);
                }
                else
                {
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, conn.GetLastError(), Color.Red);
                    RegisterShowSignScriptBlock(false);
                }

                return;
            }
            catch (System.Threading.ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                // Any other error, including one raised inside a helper, is shown as raw text. The
                // ThreadAbortException caught just above comes from a redirect that ends the
                // response and is deliberately not shown.
                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, ex.Message, Color.Red);
                RegisterShowSignScriptBlock(false);
            }
            finally
            {
                // Runs on every exit path, including the early returns inside the try.
                conn.CloseConnection();
                conn.Dispose();
            }
        }

        /// <summary>
        /// Stores the "always use FIDO" choice in a cookie. Passwordless and second-factor FIDO use
        /// separate cookies, chosen through IsFirstFactor.
        /// </summary>
        protected void chkAlwaysUseFidoSecurityKey_CheckedChanged(object sender, EventArgs e)
        {
            // use two different cookies for passkey
            var fidoCookieName = IsFirstFactor ? "AlwaysUseFidoPasswordless" : "AlwaysUseFidoSecondFactor";

            if (chkAlwaysUseFidoSecurityKey.Checked)
            {
                if (Request.Cookies[fidoCookieName] != null)
                {
                    // Updating the request cookie lets Page_PreRender, which reads Request.Cookies
                    // later in the same request, see the new value.
                    Request.Cookies[fidoCookieName].Value = "true";
                }

                if (Response != null)
                {
                    Response.Cookies[fidoCookieName].Value = "true";
                }
            }
            else
            {
                if (Request.Cookies[fidoCookieName] != null)
                {
                    Request.Cookies[fidoCookieName].Value = "false";
                }

                if (Response != null)
                {
                    // An expiry one day in the past makes the browser drop the cookie, so the
                    // unticked choice is not sent again.
                    Response.Cookies[fidoCookieName].Value = "false";
                    Response.Cookies[fidoCookieName].Expires = DateTime.Now.AddDays(-1);
                }
            }
        }

        /// <summary>
        /// Each send button calls SendOtp with its channel. SMS and voice also record an AMR value
        /// there; email does not.
        /// </summary>
        protected void SendEmail_Click(object sender, ImageClickEventArgs e)
        {
            SendOtp(SendOtpDeliveryMethod.EMail);
        }

        protected void SendSMS_Click(object sender, ImageClickEventArgs e)
        {
            SendOtp(SendOtpDeliveryMethod.Sms);
        }

        protected void SendVoice_Click(object sender, ImageClickEventArgs e)
        {
            SendOtp(SendOtpDeliveryMethod.Voice);
        }

        /// <summary>
        /// Returns a new spSession for valid credentials, or null after showing a reason. The
        /// domain is checked first because the connection overload of ValidateDomain sets
        /// _partnerId, which ValidateSyleLioUser needs to find the user within the right partner.
        /// </summary>
        private spSession AuthenticateUserCredentials(Connection conn)
        {
            try
            {
                SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  AuthenticateUserCredentials() - Entry ");
                // make sure domain is valid first
                if (ValidateDomain(conn, tbxDomain.Text))
                {
                    // The domain is valid and enabled for SSO, and _partnerId now refers to it.
                    SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  AuthenticateUserCredentials() - Entry ");
                    // check credentials
                    var tPartnerUser = ValidateSyleLioUser(conn, tbxUser_Name.Text, tbxPassword.Text);
                    // A null user means the directory check failed. That check has already written
                    // the audit entry, and the generic login-failed message is shown at the end of
                    // this method.
                    if (tPartnerUser != null)
                    {
                        var ospSession = ssoWebUtil.CreateSessionObject(tPartnerUser, tbxDomain.Text,
                            SyleLioIpAddressUtility.GetIPAddress(Context).ToString());

                        var installationHosted =
                            ConfigurationManager.AppSettings["Installation.Hosted"];

                        // Only "NO" or "FALSE" in any case, or exactly "0", clears HostedInstall.
                        // For example, "false" clears it, while a missing value or "no " with a
                        // trailing space leaves whatever CreateSessionObject set.
                        if (!installationHosted.IsNullOrEmpty())
                            if (installationHosted.Equals("NO", StringComparison.OrdinalIgnoreCase) ||
                                installationHosted.Equals("FALSE", StringComparison.OrdinalIgnoreCase) ||
                                installationHosted.Equals("0"))
                                ospSession.HostedInstall = false;

                        SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  AuthenticateUserCredentials() - return ospSession ");
                        return ospSession;
                    }

                    SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  AuthenticateUserCredentials() - tPartnerUser == null");
                }
                else
                {
                    SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  AuthenticateUserCredentials() - invalid domain " +
                                                 tbxDomain.Text);
                    return null;
                }
            }
            catch (Exception ex)
            {
                // An exception shows a localised prefix followed by the exception text and returns
                // null, skipping the generic message below.
                var sErrorMsg = GetSystemMessage("frmTitleIdentityProvider_aspxMsgOTPSent") + ex.Message;
                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, sErrorMsg, Color.Red);
                SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  AuthenticateUserCredentials() - Exception " +
                                             ex.Message);
                return
                    null;
            }

            // Reached only when the domain was valid but the credential check returned no user.
            var msg = GetSystemMessage("frmTitleIdentityProvider_aspxMsgLoginFailed");
            ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, msg, Color.Red);
            SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  AuthenticateUserCredentials() - " + msg);
            return null;
        }

        private bool CheckPolicy()
        {
            // STEP 3
            // Partner user MUST have an app with proper preconfigured policies.
            // RPP checks this
            // not used at this time
            return true;
        }

        /// <summary>
        /// EAM (External Authentication Method) second-factor mode. Entra has already performed primary authentication
        /// and is simply asking SyleLioID to perform the strong (MFA) step. In this mode there is NO SyleLioID
        /// username/password to collect: the user is already identified by the Entra <c>id_token_hint</c> /
        /// <c>login_hint</c> (held in <c>Session["EamAuthContext"]</c>). We go straight
        /// to MFA, bind the username to the Entra-supplied identifier, and fail closed if anything is wrong.
        /// </summary>
        /// <returns>True when the page is handling the request as an EAM second-factor challenge.</returns>
        private bool TryStartEamSecondFactor()
        {
            // Anything other than an EamAuthContext in that Session key, including null, means no
            // EAM request, and the normal flow runs.
            var eam = Session["EamAuthContext"] as BeldeMex.Eam.EamAuthContext;
            if (eam == null)
                return false;

            // If an SP session already exists we are not at the MFA challenge (e.g. user came back to default.aspx) -
            // treat the EAM context as stale and let the normal password flow run.
            if (Session[spSession.SESSION_CONST] != null)
            {
                // The locked layout is still applied while false is returned, so Page_Load
                // continues with the regular first-visit setup on top of it.
                ApplyEamFieldProtection();
                return false;
            }

            SsoUtil.WriteDiagnosticTrace(
                $"SSOLogin.aspx:  TryStartEamSecondFactor - EAM context present. domain={eam.Domain} partnerId={eam.PartnerId}");

            // Bind the username to the Entra-supplied identifier. Never ask the user to retype it.
            var eamIdentifier = eam.Request?.LoginHint;
            // login_hint is preferred. The subject is used only when the hint is null or empty.
            if (eamIdentifier.IsNullOrEmpty())
                eamIdentifier = eam.Request?.Subject;

            if (eamIdentifier.IsNullOrEmpty())
            {
                SsoUtil.WriteDiagnosticTrace(
                    "SSOLogin.aspx:  TryStartEamSecondFactor - no login_hint/sub in EAM request. Failing closed.");
                WriteAuditRecord(eam.PartnerId, -1,
                    AuditResultCode.PartnerUserLoginFailed.Code, AuditSeverity.Error,
                    AuditAction.IdentityProviderLogin.Id,
                    $"EAM second-factor rejected: Entra supplied no login_hint/sub for domain '{eam.Domain}'. The External Authentication Method request cannot be bound to a user.",
                    string.Empty);
                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox,
                    GetSystemMessage("frmTitleIdentityProvider_aspxMsgLoginFailed"), Color.Red);
                // Returning true stops Page_Load. Only the message remains on a page with no
                // inputs, so the user cannot fall back to a password login.
                HideLoginInputs();
                return true;
            }

            // We need a database connection to look up the user. Keep it OPEN for the whole OTP/device lookup so the
            // EnterSecondFactor helpers do not need to re-acquire one from the pool.
            var conn = new Connection();
            // Every failure inside this try writes an audit entry, hides the inputs and returns
            // true, so an EAM request never continues half-handled.
            try
            {
                if (!conn.Connect(false))
                {
                    SsoUtil.WriteDiagnosticTrace(
                        "SSOLogin.aspx:  TryStartEamSecondFactor - DB connect failed. Failing closed.");
                    WriteAuditRecord(eam.PartnerId, -1,
                        AuditResultCode.DatabaseError.Code, AuditSeverity.Critical,
                        AuditAction.IdentityProviderLogin.Id,
                        $"EAM second-factor aborted: database connection failed while resolving login_hint for domain '{eam.Domain}'. ERROR={conn.GetLastError()}",
                        string.Empty);
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, conn.GetLastError(), Color.Red);
                    HideLoginInputs();
                    return true;
                }

                conn.OpenConnection();

                // The Entra identifier is matched against either the login name or the email, and
                // only within the partner named in the EAM context.
                var tPartnerUser = new InterfacePartnerUser().FindPartnerUserByEmailOrLoginName(conn, eam.PartnerId, eamIdentifier);
                if (tPartnerUser == null)
                {
                    SsoUtil.WriteDiagnosticTrace(
                        $"SSOLogin.aspx:  TryStartEamSecondFactor - EAM USER NOT PROVISIONED. No SyleLio user under partnerId={eam.PartnerId} " +
                        $"has a login name or email matching the Entra identifier '{eamIdentifier}'. Failing closed (no manual login is offered for EAM). " +
                        $"FIX: create/sync a user under partnerId={eam.PartnerId} whose LoginName or Email equals '{eamIdentifier}', " +
                        $"or change the claim used to match (EamRequestObject.FromParameters subject order: preferred_username > upn > email > sub).");
                    WriteAuditRecord(eam.PartnerId, -1,
                        AuditResultCode.PartnerUserNotFound.Code, AuditSeverity.Error,
                        AuditAction.IdentityProviderLogin.Id,
                        $"EAM second-factor rejected: no SyleLio user under partner '{eam.PartnerId}' (domain '{eam.Domain}') " +
                        $"has a LoginName or Email matching the Entra identifier '{eamIdentifier}'. The user must be provisioned/synced with that identifier before MFA can be performed.",
                        string.Empty);
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox,
                        GetSystemMessage("frmTitleIdentityProvider_aspxMsgEamUserNotProvisioned"), Color.Red);
                    HideLoginInputs();
                    return true;
                }

                // Set for this request only. Later postbacks take the partner from the session
                // user in Page_Load.
                _partnerId = tPartnerUser.PartnerId;

                // The user must have an MFA device to perform the external authentication method.
                var devices = SsoUtil.GetSyleLioUserDevices(conn, tPartnerUser.Id);
                // Both null and an empty array are rejected here, so EnterSecondFactor always has
                // a devices[0] on this path.
                if (devices == null || devices.Length == 0)
                {
                    SsoUtil.WriteDiagnosticTrace(
                        "SSOLogin.aspx:  TryStartEamSecondFactor - user has no MFA device. Failing closed.");
                    WriteAuditRecord(tPartnerUser, AuditResultCode.NoDevicesDefined.Code,
                        AuditSeverity.Error, AuditAction.IdentityProviderLogin.Id,
                        $"EAM second-factor rejected: user matched from login_hint has no enrolled MFA device (domain '{eam.Domain}'). The user must enroll a second-factor device.",
                        string.Empty);
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox,
                        GetSystemMessage("frmTitleIdentityProvider_aspxMsgNoTwoFactorDevice"), Color.Red);
                    HideLoginInputs();
                    return true;
                }

                // Build the SP session WITHOUT any username/password validation. This uses the EAM domain (matching
                // the session cookie) and marks the user as password-validated by Entra.
                var ospSession = ssoWebUtil.CreateSessionObject(tPartnerUser, eam.Domain,
                    SyleLioIpAddressUtility.GetIPAddress(Context).ToString());
                // The session is built without any password check and uses the EAM domain. It is
                // stored before EnterSecondFactor, which reads the user from it.
                ospSession.Initialize(conn);
                Session[spSession.SESSION_CONST] = ospSession;

                // Lock the field to the Entra-supplied identifier. The user cannot substitute anyone else.
                tbxUser_Name.Text = tPartnerUser.LoginName;

                // This flag makes Page_Load reapply the locked fields on every later postback of
                // this login.
                Session["EamSecondFactor"] = "1";
                ApplyEamFieldProtection();

                var interfacePartnerSettings = new InterfacePartnerSettings();

                // Go straight to MFA.
                EnterSecondFactor(conn, ospSession, interfacePartnerSettings, devices);
                // Set here because Page_Load returns as soon as this method returns true and never
                // reaches its own SetPageTitle call.
                SetPageTitle();
                return true;
            }
            catch (Exception ex)
            {
                SsoUtil.WriteDiagnosticTrace($"SSOLogin.aspx:  TryStartEamSecondFactor - Exception {ex.Message}");
                WriteAuditRecord(eam.PartnerId, -1,
                    AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Critical,
                    AuditAction.IdentityProviderLogin.Id,
                    $"EAM second-factor aborted by unexpected error for domain '{eam.Domain}'. ERROR={ex.Message}",
                    string.Empty);
                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox,
                    GetSystemMessage("frmTitleIdentityProvider_aspxMsgLoginFailed"), Color.Red);
                HideLoginInputs();
                return true;
            }
            finally
            {
                // Closes the connection only after EnterSecondFactor has used it for the challenge
                // and the FIDO session token.
                conn.CloseConnection();
                conn.Dispose();
            }
        }

        /// <summary>Puts the page into the EAM locked-field mode (username fixed, domain/password hidden).</summary>
        private void ApplyEamFieldProtection()
        {
            // Can run twice in one request, from TryStartEamSecondFactor and from the end of
            // Page_Load; it only sets properties, so repeating it gives the same layout. The FIDO
            // button shows when either passkey or second-factor FIDO is on, and when both are on
            // the passkey captions win because of the early return.
            tbxUser_Name.Enabled = false;

            tbxDomain.Visible = false;
            lblDomain.Visible = false;

            ValidatePassword.Visible = false;
            btnForgot.Visible = false;

            var fido = FidoConfig.PasswordlessEnabled();
            var fidoSecondFactor = FidoConfig.SecondFactorEnabled();

            var fidoFidoAvailable = fido || fidoSecondFactor;

            btnUseFidoToken.Visible = fidoFidoAvailable;
            chkAlwaysUseFidoSecurityKey.Visible = fidoFidoAvailable;

            if (fido)
            {
                btnUseFidoToken.Value = GetSystemMessage("frmTitleEnterOTP_aspxButtonUseFidoPasskeyToken");
                chkAlwaysUseFidoSecurityKey.Text =
                    GetSystemMessage("frmTitleLogin_aspxAlwaysUsePasskeyKey");
                return;
            }
                
            if (fidoSecondFactor)
            {
                btnUseFidoToken.Value = GetSystemMessage("frmTitleEnterOTP_aspxButtonUseFidoToken");
                chkAlwaysUseFidoSecurityKey.Text =
                    GetSystemMessage("frmTitleLogin_aspxAlwaysUseSecurityKey");
            }
        }

        /// <summary>
        /// Used by every EAM failure path in TryStartEamSecondFactor. It also clears the header
        /// cell text, so only the error message remains on the page.
        /// </summary>
        private void HideLoginInputs()
        {
            tbxDomain.Visible = false;
            lblDomain.Visible = false;
            tbxUser_Name.Visible = false;
            lblUser_Name.Visible = false;
            lblPassword.Visible = false;
            tbxPassword.Visible = false;
            ValidatePassword.Visible = false;
            ValidateTwoFactor.Visible = false;
            AuthOptions.Visible = false;
            btnLogin.Visible = false;
            btnForgot.Visible = false;
            btnUseFidoToken.Visible = false;
            chkAlwaysUseFidoSecurityKey.Visible = false;
            lblInstructions.Visible = false;
            tdLoginHeader.InnerText = string.Empty;
        }

        /// <summary>
        /// Switches the page to the code step for a user whose spSession is already stored. devices
        /// must hold at least one entry. devices[0] is the primary factor: a server challenge is
        /// requested for it, and its type is kept in Session["PrimaryDeviceType"] for the AMR
        /// chosen after the OTP check. The method then sets _state and ViewState to
        /// ValidateTwoFactor, shows only the delivery buttons the partner allows, creates the FIDO
        /// server token, and sets "2famode", which turns IsFirstFactor false.
        /// </summary>
        private void EnterSecondFactor(Connection conn,
            spSession ospSession,
            InterfacePartnerSettings
                interfacePartnerSettings, TableDevice[] devices)
        {
            // The partner's key provider information is needed only when the primary device
            // computes an OCRA challenge in GetServerChallenge.
            var km = interfacePartnerSettings.GetKeyProviderInfo(conn, ospSession.CurrentUser.PartnerId);

            // PROD-3927: use the first enrolled device as the primary MFA factor.
            // Always request a fresh server challenge for that device.
            GetServerChallenge(conn, devices[0], km);
            // Stored in Session because the OTP is checked on a later postback, when these locals
            // no longer exist.
            Session["PrimaryDeviceType"] = devices[0].DeviceType;

            tbxUser_Name.Enabled = false;
            tbxDomain.Enabled = false;
            ValidatePassword.Visible = false;
            ValidateTwoFactor.Visible = true;
            AuthOptions.Visible = true;
            _state = LoginState.ValidateTwoFactor;
            ViewState["LoginState"] = _state;

            // clear out buttons
            var methods = Get2FaLoginMethods(ospSession.CurrentUser.PartnerId);
            // Every delivery button is hidden first. The partner's comma-separated list from
            // Get2FaLoginMethods then turns back on only the buttons it names, and an empty list
            // also hides the "MFA Options" label.
            SetAllLoginMethods(false);
            if (!methods.IsNullOrEmpty())
            {
                var allowedMethods = methods.Split(',');
                btnSendVoiceOTP.Visible = allowedMethods.IsSendOtpDeliveryMethodAllowed(SendOtpDeliveryMethod.Voice);
                btnEMailOTP.Visible = allowedMethods.IsSendOtpDeliveryMethodAllowed(SendOtpDeliveryMethod.EMail);
                btnSendSMSOTP.Visible = allowedMethods.IsSendOtpDeliveryMethodAllowed(SendOtpDeliveryMethod.Sms);
                btSMSPush.Visible = allowedMethods.IsPushDeliveryMethodAllowed(SyleLioClassLib.Enums.SendPushMessageDeliveryMethod.Sms);
                btTapAuthPush.Visible = allowedMethods.IsPushDeliveryMethodAllowed(SyleLioClassLib.Enums.SendPushMessageDeliveryMethod.Push);
                btVoicePush.Visible = allowedMethods.IsPushDeliveryMethodAllowed(SyleLioClassLib.Enums.SendPushMessageDeliveryMethod.Voice);
            }
            else
            {
                lblAuthOptions.Visible = false;
            }
            
            // The page script's FIDO server session (CreateFidoServerSessionToken), made before the second factor
            var tPartnerUserSsoActivation = new InterfacePartnerUserSsoActivation().CreateSecureSsoSession(conn,
                ospSession.CurrentUser.PartnerId, ospSession.CurrentUser.Id, 20, SecureSSOSessionTokenTypeEnum.FidoServer,
                null); // 20 Minutes

            // GetServerChallenge makes the OTP box visible only when it succeeds, so focus is set
            // only when there is a box to type in.
            if (tbxOTPPassword.Visible) tbxOTPPassword.Focus();
            btnForgot.Visible = false;
            // The token is kept on the spSession so the CreateFidoServerSessionToken web method
            // can hand it to the page script. ValidateSessionToken refuses tokens of this
            // FidoServer type, so the token cannot sign anyone in.
            ospSession.SessionToken = tPartnerUserSsoActivation.SSOMobileSessionToken;

            // From here on IsFirstFactor is false. The FIDO script and the cookie choice switch to
            // their second-factor variants.
            Session["2famode"] = "2";

            // Registered now, after "2famode" is set, so it carries the second-factor values. The
            // later call in Page_PreRender uses the same key and is ignored.
            ShowFidoScriptBlock();

            SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  EnterSecondFactor - _state " + _state);
        }

        /// <summary>
        /// Builds one JSON number member with a leading space. Example: ("errorCode", 3, false)
        /// gives  "errorCode": 3, with the trailing comma because it is not the last member.
        /// </summary>
        private static string CreateJsonIntProperty(string prop, int val, bool lastProp)
        {
            var propString = " \"" + prop + "\": " + val;

            if (lastProp == false) propString = propString + ",";

            return propString;
        }

        /// <summary>
        /// Like the number helper, but the value is passed through JavaScriptStringEncode first.
        /// For example, He said "hi" becomes "He said \"hi\"", so quotes cannot break the JSON.
        /// </summary>
        private static string CreateJsonStringProperty(string prop, string val, bool lastProp)
        {
            var propString = " \"" + prop + "\": \"" + HttpUtility.JavaScriptStringEncode(val) + "\"";

            if (lastProp == false) propString = propString + ",";

            return propString;
        }

        /// <summary>
        /// Builds the small JSON reply used by the web methods. Example: (3, "no session") gives {
        /// "errorCode": 3, "errorMessage": "no session"}.
        /// </summary>
        private static string FormatAjaxResponse(int errorCode, string errorMsg)
        {
            var sb = new StringBuilder();

            sb.Append("{");
            sb.Append(CreateJsonIntProperty("errorCode", errorCode, false));
            sb.Append(CreateJsonStringProperty("errorMessage", errorMsg, true));
            sb.Append("}");

            return sb.ToString();
        }

        /// <summary>
        /// Opens its own connection and returns the partner's RadiusClientIPList value as the
        /// allowed-methods list. It returns an empty string for -1, for a missing partner, for a
        /// failed connection or for any exception.
        /// </summary>
        private static string Get2FaLoginMethods(int partnerId)
        {
            if (partnerId == -1)
                return string.Empty;

            var sList = string.Empty;
            var conn = new Connection();

            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    var interfacePartner = new InterfacePartner();
                    var tPartner = interfacePartner.GetPartner(conn, partnerId);
                    if (tPartner != null)
                        if (!tPartner.RadiusClientIPList.IsNullOrEmpty())
                            sList = tPartner.RadiusClientIPList;
                }
            }
            catch (Exception)
            {
                // squeltch errors. just return blank list.
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }

            return sList;
        }

        /// <summary>
        /// Shows the prompt for the code step and reveals the OTP box. Matrix devices and OCRA
        /// devices first need a server-side challenge, which is put into the message in place of
        /// %1. If that challenge cannot be calculated, the method shows an error and returns false
        /// before the OTP box and the ViewState step are changed.
        /// </summary>
        private bool GetServerChallenge(Connection conn, TableDevice device, KeyProviderInfo km)
        {
            // Every other device type falls through to the plain enter-code prompt at the end.
            if (device.DeviceType == (int)DeviceTypesEnum.Matrix || device.OTPType == (int)OTPTypesEnum.OCRA)
            {
                // need to get the active window

                var msg = GetSystemMessage(device.OTPType == (int)OTPTypesEnum.OCRA
                    ? "frmTitleIdentityProvider_aspxMsgEnterOCRACode"
                    : "frmTitleIdentityProvider_aspxMsgEnterMatrixCode");

                var authServerApi = new AuthServerApi
                {
                    AdminAuthRequest = true, IpAddressData = GetIpAddressData(),
                    ApiKeyName = "SyleLioID SAML2 IdP"
                };
                // but some devices don't have this api
                var challenge = string.Empty;

                // matrix
                if (device.DeviceType == (int)DeviceTypesEnum.Matrix)
                {
                    // An empty or null result from the matrix calculation counts as failure. The
                    // challenge itself comes back through the ref argument.
                    if (string.IsNullOrEmpty(authServerApi.CalculateServerChallengeMatrix(device, ref challenge)))
                    {
                        ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox,
                            GetSystemMessage("frmTitleIdentityProvider_aspxMsgErrorGettingChallenge"), Color.Red);
                        return false;
                    }

                    // The message key was chosen above from the OTP type, so a matrix device gets
                    // the matrix wording with its challenge in place of %1.
                    msg = msg.Replace("%1", challenge);
                }

                // ocra
                if (device.OTPType == (int)OTPTypesEnum.OCRA)
                {
                    // If a device is both Matrix and OCRA, both blocks run. The OCRA wording was
                    // chosen, the matrix challenge fills %1 first, and this block's Replace then
                    // finds no %1 left.
                    var oAuthenticationAPI = new OathAuthenticationApi();
                    challenge = authServerApi.CalculateServerChallenge(km, device, oAuthenticationAPI);
                    if (string.IsNullOrEmpty(challenge))
                    {
                        ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox,
                            GetSystemMessage("frmTitleIdentityProvider_aspxMsgErrorGettingChallenge"), Color.Red);
                        return false;
                    }

                    msg = msg.Replace("%1", challenge);
                }

                // Shown in white as an instruction rather than in red as an error.
                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, msg, Color.White);
            }
            else
            {
                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox,
                    GetSystemMessage("frmTitleIdentityProvider_aspxMsgEnterOTPCode"), Color.White);
            }


            lblOTP.Visible = true;
            tbxOTPPassword.Visible = true;
            tbxUser_Name.Enabled = false;

            // Written directly to ViewState so that the next postback restores the code step even
            // if the caller does not update _state.
            ViewState["LoginState"] = LoginState.ValidateTwoFactor;

            return true;
        }

        /// <summary>
        /// Applies only when the partner settings define PasswordExpirationDays. A user with no
        /// expiration date counts as expired, and so does a date that is not later than now: an
        /// expiry of 10:00 checked at 10:00 compares to 0 and counts as expired. When the password
        /// has expired, the method sets Session["Password Expired"] and redirects to ChangePassword
        /// without ending the response, so callers must return when it gives true.
        /// </summary>
        private bool IsPasswordExpired(TablePartnerSettings partnerSettings, TablePartnerUser partnerUser)
        {
            if (partnerSettings.PasswordExpirationDays.HasValue)
            {
                if (!partnerUser.PasswordExpirationDate.HasValue)
                {
                    SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  PASSWORD EXPIRED CHANGEPASSWORD - ");
                    Session["Password Expired"] = true;
                    Response.Redirect("~/ChangePassword.aspx", false);
                    return true;
                }

                //check for expiration
                if (DateTime.Compare(DateTime.Now, partnerUser.PasswordExpirationDate.Value) >= 0)
                {
                    SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  PASSWORD EXPIRED - CHANGEPASSWORD - ");
                    Session["Password Expired"] = true;
                    Response.Redirect("~/ChangePassword.aspx", false);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Opens its own connection and looks up a device of type 12 for the session user. It
        /// returns false when there is no session user, when the connection fails or when any
        /// exception occurs.
        /// </summary>
        private bool IsThereFidoU2FDevices()
        {
            var sret = false;
            var interfaceDevice = new InterfaceDevice();
            var conn = new Connection();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    var partnerUser = ssoWebUtil.GetSessionPartnerUser(this);
                    if (null != partnerUser)
                    {
                        // Only whether a device was found matters; the device record itself is not
                        // used.
                        var tDevice = interfaceDevice.FindDeviceByDeviceType(conn, partnerUser.Id, 12);
                        if (tDevice != null)
                            sret = true;

                        conn.CloseConnection();
                    }
                }
            }
            catch
            {
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }

            return sret;
        }

        /// <summary>
        /// Builds, but does not send, a form that posts the stored SAMLRequest to the stored
        /// ReturnURL, plus a script that submits it. Both values are HTML-attribute-encoded, and
        /// Convert.ToString turns a null session value into an empty string. The form also includes
        /// a visible submit button. The method returns false only if building the script throws.
        /// </summary>
        private bool PostToSSoService()
        {
            var str = new StringBuilder();

            str.Append("<form id=\"mySSOForm\" name=\"mySSOForm\" action=\"" +
                       HttpUtility.HtmlAttributeEncode(Convert.ToString(Session["ReturnURL"])) + "\" method=\"post\">");
            str.Append("<input type=\"submit\" id=\"SubmitSso\" name=\"SubmitSso\" value=\"SubmitSso\">");
            str.Append("<input type=\"hidden\" id=\"SAMLRequest\" name=\"SAMLRequest\" value=\"" +
                       HttpUtility.HtmlAttributeEncode(Convert.ToString(Session["SAMLRequest"])) + "\">");
            str.Append("</form>");

            SsoBody = str.ToString();

            try
            {
                str.Clear();
                str.Append("<script type=\"text/javascript\">");

                str.Append("document.forms.mySSOForm.submit()");
                str.Append("</script>");

                SsoPost = str.ToString();
            }
            catch (Exception exec)
            {
                SsoUtil.WriteDiagnosticTrace($"SSOLogin.aspx: Exception creating javascript. {exec.Message}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Registers a startup script that hides the option, login, forgot-password and FIDO
        /// elements, then starts a ticker that appends a ten-character ". . ." group to the ticker
        /// span every second. If the span starts empty, the eighth tick reaches 80 characters,
        /// which is over 70, and the text resets to one group. The script then posts back as
        /// btnLogin, so btnLogin_Click handles the push result in the code step.
        /// </summary>
        private void RegisterPushPostBackScriptBlock()
        {
            var sb = new StringBuilder();

            sb.Append("<script type=\"text/javascript\">\n");
            sb.Append("function SetProgress() { \n");
            sb.Append("var span = document.getElementById('ticker');\n");
            sb.Append("span.style.visibility = \"visible\";\n");
            sb.Append("span.style.fontSize = \"xx-large\";\n");
            sb.Append("span.style.color = \"green\";\n");
            sb.Append(" var int = setInterval(function () {\n");
            sb.Append("     if ((span.innerHTML += '. . .     ').length > 70)\n");
            sb.Append("         span.innerHTML = '. . .     ';\n");
            sb.Append("  }, 1000);\n");
            sb.Append(" }\n");
            sb.Append("function SetPushPostback()\n");
            sb.Append("{\n");
            sb.Append(" document.getElementById(\"OtpOptions\").style.visibility = \"hidden\";\n");
            sb.Append(" document.getElementById(\"AuthOptions\").style.visibility = \"hidden\";\n");
            sb.Append(" document.getElementById(\"btnLogin\").style.visibility = \"hidden\";\n");
            sb.Append(" document.getElementById(\"hplForgotPassword\").style.visibility = \"hidden\";\n");
            sb.Append(" document.getElementById(\"btnUseFidoToken\").style.visibility = \"hidden\";\n");
            sb.Append(" SetProgress();\n");
            sb.Append("  __doPostBack(\"btnLogin\", \"\");\n");
            sb.Append("}\n");
            sb.Append("SetPushPostback();\n");
            sb.Append("</script>");

            ClientScript.RegisterStartupScript(GetType(), "ShowPushPostback", sb.ToString());
        }

        /// <summary>
        /// Writes FidoActive, autoSignActive and showSign for the page script. autoSignActive is
        /// false outside the code step and otherwise takes the argument; with the false passed at
        /// each call here, it comes out false in both steps. showSign opens a connection through
        /// IsThereFidoU2FDevices. This method shares the type and key with ShowFidoScriptBlock, so
        /// whichever registers first in a request is the one emitted.
        /// </summary>
        private void RegisterShowSignScriptBlock(bool fidoActive)
        {
            var sb = new StringBuilder();

            sb.Append("<script type=\"text/javascript\">\n");
            sb.Append("  var FidoActive=true; \n");
            if (_state != LoginState.ValidateTwoFactor)
                sb.Append("  var autoSignActive=false; \n");
            else
                sb.Append("  var autoSignActive= " + fidoActive.ToString().ToLower() + ";\n");

            sb.Append("  var showSign=" + IsThereFidoU2FDevices().ToString().ToLower() + "; \n");
            sb.Append("function checkShowSign()\n");
            sb.Append("{\n");
            sb.Append("}\n");
            sb.Append("</script>");

            ClientScript.RegisterClientScriptBlock(GetType(), "ShowSign", sb.ToString());
        }

        /// <summary>
        /// Sends a one-time code over the chosen channel to the session user. It relies on
        /// _partnerId having been set by Page_Load in the code step; otherwise the partner lookup
        /// decides the outcome.
        /// </summary>
        private void SendOtp(SendOtpDeliveryMethod sm)
        {
            var conn = new Connection();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    var interfacePartner = new InterfacePartner();
                    new InterfacePartnerUser();

                    var tPartner = interfacePartner.GetPartner(conn, _partnerId);
                    if (tPartner == null)
                    {
                        GetSystemMessage("No Partner");
                        ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, GetSystemMessage("No Partner"),
                            Color.Red);
                        return;
                    }

                    var tPartnerUser = ssoWebUtil.GetSessionPartnerUser(this);
                    if (null == tPartnerUser)
                    {
                        ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, GetSystemMessage("No Partner User"),
                            Color.Red);
                        return;
                    }

                    var authServerApi = new AuthServerApi
                    {
                        AdminAuthRequest = true,
                        IpAddressData = GetIpAddressData(),
                        ApiKeyName = "SyleLioID SAML2 IdP"
                    };

                    // The delivery method travels to the API as its short value. The two empty
                    // strings and the nulls are passed unchanged.
                    var ret = authServerApi.SendOtp(conn, tPartner, tPartnerUser.LoginName,
                        string.Empty, string.Empty, (short)sm, false,
                        null, null);

                    if (ret)
                    {
                        // Record the actual delivery channel so the OTP validation can record amr=sms / amr=tel.
                        switch (sm)
                        {
                            case SendOtpDeliveryMethod.Sms:
                                Session["OtpDeliveryAmr"] = "sms";
                                break;
                            case SendOtpDeliveryMethod.Voice:
                                Session["OtpDeliveryAmr"] = "tel";
                                break;
                        }

                        ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox,
                            GetSystemMessage("frmTitleIdentityProvider_aspxMsgOTPSent"),
                            Color.Green);
                    }
                    else
                    {
                        ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox,
                            GetSystemMessage("frmTitleIdentityProvider_aspxMsgOTPSendFailed"),
                            Color.Red);
                    }
                }
                else
                {
                    // A failed connection shows the connection error with a "System Error: "
                    // prefix. Exceptions further down use the same prefix with the exception text.
                    var error = "System Error: " + conn.GetLastError();
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, error, Color.Red);
                    error = AppendIpAddress(error);
                    RegisterShowSignScriptBlock(false);
                }
            }
            catch (Exception ex)
            {
                var error = "System Error: " + ex.Message;
                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, error, Color.Red);
                error = AppendIpAddress(error);
                RegisterShowSignScriptBlock(false);
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }
        }

        /// <summary>
        /// Sends a push-style request (an app tap, an SMS question or a voice call) to the session
        /// user. The partner is looked up from the session partner id rather than from _partnerId.
        /// Failures show a message and write an audit entry under AdminLogin. For SMS, tap and
        /// voice success, the request id is stored in Session and the auto-postback script is
        /// registered so that btnLogin_Click can collect the result.
        /// </summary>
        private bool SendPush(short deliveryMethod)
        {
            var interfacePartner = new InterfacePartner();
            var conn = new Connection();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    var tPartner = interfacePartner.GetPartner(conn, ssoWebUtil.GetSessionPartnerId(this));
                    if (null == tPartner)
                    {
                        var error = GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushQuestionFailed") +
                            " tPartner=null";
                        ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, error, Color.Red);
                        error = AppendIpAddress(error);
                        WriteAuditRecord(null, AuditResultCode.PartnerLoginFailed.Code,
                            AuditSeverity.Error, AuditAction.AdminLogin.Id, error, string.Empty);
                        return false;
                    }

                    // Default push 'Account Name' maps to the portal admin app name. 
                    // Can be overriden by the web.config 'Server.PushAccountName' setting
                    var spAdminAccountName = "SP Admin Portal";
                    // A non-empty Server.PushAccountName setting replaces the "SP Admin Portal"
                    // default shown to the user.
                    var appName = SyleLioClassLib.Configuration.SyleLioConfiguration.GetAppSetting(
                        "Server.PushAccountName");
                    if (!appName.IsNullOrEmpty()) spAdminAccountName = appName;

                    // Maps to 'Default App' Url in the SP admin console Push Authentication settings (always the IdP).
                    var idPBaseAppUrl = "";
                    // The app URL stays empty unless Server.PushRelyingPartyAppAuthURL is set;
                    // then the partner id is appended. Example: setting "X" with partner Id 42
                    // gives "X?Id=42".
                    var idPAuthUrl = SyleLioClassLib.Configuration.SyleLioConfiguration.GetAppSetting(
                        "Server.PushRelyingPartyAppAuthURL");
                    if (!idPAuthUrl.IsNullOrEmpty())
                    {
                        idPBaseAppUrl = idPAuthUrl;
                        idPBaseAppUrl += "?Id=" + tPartner.Id;
                    }

                    var spAuthClientApi = new AuthServerApi
                    {
                        IpAddressData = GetIpAddressData(),
                        ApiKeyName = "SyleLioID SAML2 IdP",
                        AdminAuthRequest = true
                    };

                    var ret = spAuthClientApi.SendPushMessage(conn, tPartner, ssoWebUtil.GetSessionPartnerUser(this).LoginName,
                        string.Empty, deliveryMethod, spAdminAccountName, ssoWebUtil.GetSessionPartnerUser(this).LoginName,
                        "Login", idPBaseAppUrl, string.Empty, string.Empty,
                        out string reqId, null);

                    var pushReturnedErrorMsg = spAuthClientApi.ErrorMsg;

                    if (!ret)
                    {
                        // Use the generic failure message unless the user simply has no push token
                        if (spAuthClientApi.ErrorCode != AuditResultCode.NoPushTokenForUser)
                        {
                            // For most errors the API's own text is replaced by a localised
                            // message, SMS-question or app wording depending on the method. When
                            // the user simply has no push token, the API message is shown as it
                            // is.
                            pushReturnedErrorMsg = deliveryMethod == (short)SyleLioClassLib.Enums.SendPushMessageDeliveryMethod.Sms ?
                                GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushQuestionFailed") : GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushApp");
                        }

                        ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, pushReturnedErrorMsg,
                            Color.Red);
                        // The audit text adds the API error message (and the IP address) to what
                        // the user saw, so the log keeps the underlying cause.
                        pushReturnedErrorMsg += spAuthClientApi.ErrorMsg;
                        pushReturnedErrorMsg = AppendIpAddress(pushReturnedErrorMsg);
                        WriteAuditRecord(ssoWebUtil.GetSessionPartnerUser(this),
                            AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Error, AuditAction.AdminLogin.Id,
                            pushReturnedErrorMsg, string.Empty);
                        return false;
                    }
                    else 
                    {
                        switch (deliveryMethod)
                        {
                            case (short)SyleLioClassLib.Enums.SendPushMessageDeliveryMethod.Sms:
                            case (short)SyleLioClassLib.Enums.SendPushMessageDeliveryMethod.TapAuth:
                            case (short)SyleLioClassLib.Enums.SendPushMessageDeliveryMethod.Voice:
                                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox,
                                    GetSystemMessage("frmTitleEnterOTP_aspxMsgSendPushQuestion"),
                                    Color.Green);

                                // These two session values record that a push answer is awaited
                                // and under which request id. The registered script then posts
                                // back to collect the answer.
                                Session["SmsPushQuestionInProgress"] = true;
                                Session["SmsPushAuthUserReqId"] = reqId;
                                RegisterPushPostBackScriptBlock();
                                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, "Waiting for you to authenticate on your mobile....", Color.Blue);
                                break;

                            // Any other delivery method only reports that the push was sent and
                            // registers no postback script.
                            default:
                                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox,
                                    GetSystemMessage("frmTitleEnterOTP_aspxMsgPushOtp"),
                                    Color.Green);
                                break;
                        }
                    }
                }
                else
                {
                    var error = conn.GetLastError();
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, error, Color.Red);
                    error = AppendIpAddress(error);
                    WriteAuditRecord(ssoWebUtil.GetSessionPartnerUser(this),
                        AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Error, AuditAction.AdminLogin.Id,
                        error, string.Empty);
                }
            }
            catch (Exception ex)
            {
                var error = ex.Message;
                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox,
                    deliveryMethod == (short)SyleLioClassLib.Enums.SendPushMessageDeliveryMethod.Sms ?
                        GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushQuestionFailed") :
                        GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushFailed"), 
                    Color.Red);
                error = AppendIpAddress(error);
                WriteAuditRecord(ssoWebUtil.GetSessionPartnerUser(this), AuditResultCode.PartnerLoginFailed.Code,
                    AuditSeverity.Error, AuditAction.AdminLogin.Id, error, string.Empty);
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }

            return false;
        }

        /// <summary>
        /// Shows or hides all six delivery buttons together. EnterSecondFactor hides them first and
        /// then enables only the allowed ones.
        /// </summary>
        private void SetAllLoginMethods(bool visible)
        {
            btnSendSMSOTP.Visible = visible;
            btnEMailOTP.Visible = visible;
            btnSendVoiceOTP.Visible = visible;
            btSMSPush.Visible = visible;
            btTapAuthPush.Visible = visible;
            btVoicePush.Visible = visible;
        }

        private void SetPageTitle()
        {
            Title = GetSystemMessage("frmTitleIdentityProviderPrefix") + " : " +
                    GetSystemMessage("frmTitleIdentityProvider_aspxMsgLogin");
        }

        /// <summary>
        /// Writes the FIDO values for the page script. In the first-factor step, user verification
        /// is required and the FIDO button is offered. In the second-factor step, verification is
        /// not required and the button is offered only when the user has a type-12 device. It
        /// registers under the same "ShowSign" key as RegisterShowSignScriptBlock, so the first of
        /// the two registered in a request wins.
        /// </summary>
        private void ShowFidoScriptBlock()
        {
            var sb = new StringBuilder();

            sb.Append("<script type=\"text/javascript\">\n");
            sb.Append("  var FidoActive=true;\n");
            
            if (IsFirstFactor)
            {
                sb.Append("  var RequireFidoUserVerification=true;\n");
                sb.Append("  var showUseFidoBtn=true;\n");
            }
            else
            {
                sb.Append("  var RequireFidoUserVerification=false;\n");
                sb.Append("  var showUseFidoBtn=" + IsThereFidoU2FDevices().ToString().ToLower() + ";\n");
            }
                
            sb.Append("</script>");

            ClientScript.RegisterClientScriptBlock(GetType(), "ShowSign", sb.ToString());
        }

        /// <summary>
        /// Used by the credential check on the open connection. It returns true only when the
        /// domain maps to a partner whose SSO settings have AllowSSO printing as "1", and only in
        /// that case does it set _partnerId. Unknown and empty domains get different audit texts,
        /// with the domain and caller IP put in place of %1 and %2, while the user sees one generic
        /// invalid-domain message. An exception writes the full exception text and IP to the audit
        /// log and displays nothing.
        /// </summary>
        private bool ValidateDomain(Connection conn, string domain)
        {
            var interfacePartner = new InterfacePartner();

            SsoUtil.WriteDiagnosticTrace(
                "SSOLogin.aspx:  ValidateDomain(Connection conn, string domain) - Entry");
            try
            {
                SsoUtil.WriteDiagnosticTrace(
                    "SSOLogin.aspx:  ValidateDomain() -  oPa.GetDomain");
                var tPartner = interfacePartner.GetDomain(conn, domain);

                if (null == tPartner)
                {
                    SsoUtil.WriteDiagnosticTrace(
                        "SSOLogin.aspx:  ValidateDomain() - tPartner == null");
                    var webMsg = domain.IsNullOrEmpty() ? GetSystemMessage("frmTitleDefaultDomain_aspxMsgNoDomainSpecificedAudit").Replace("%1", GetCallingIpAddress())  :
                        GetSystemMessage("frmTitleDefaultDomain_aspxMsgInvalidDomainAudit").Replace("%1", domain).Replace("%2", GetCallingIpAddress());

                    WriteAuditRecord(null, AuditResultCode.PartnerUserLoginFailedInvalidDomain.Code,
                        AuditSeverity.Warning, AuditAction.IdentityProviderLogin.Id, webMsg, string.Empty);

                    webMsg = GetSystemMessage("frmTitleDefaultDomain_aspxMsgInvalidDomain");
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, webMsg, Color.Red);
                    SsoUtil.WriteDiagnosticTrace($"SSOLogin.aspx:  ValidateDomain() - {webMsg}");
                    return false;
                }

                var interfacePartnerSso = new InterfacePartnerSsoSettings();
                var tSso = interfacePartnerSso.GetPartnerSsoSettingsByPartnerId(conn, tPartner.Id);

                bool allowSSO = false;
                if (null != tSso)
                {
                    // Compared through its text form, so a null AllowSSO prints as an empty string
                    // and counts as not allowed.
                    if (tSso.AllowSSO.ToString().Equals("1"))
                        allowSSO = true;
                }

                if (!allowSSO)
                {
                    var webMsg = GetSystemMessage("frmTitleDefaultDomain_aspxMsgDomainNotEnabledForSSO").Replace("%1", domain).Replace("%2", GetCallingIpAddress());

                    WriteAuditRecord(null, AuditResultCode.PartnerUserLoginFailedInvalidDomain.Code, 
                        AuditSeverity.Warning, AuditAction.IdentityProviderLogin.Id, webMsg, string.Empty);
                    
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, webMsg, Color.Red);
                    return false;
                }

                // Set only after both checks pass. ValidateSyleLioUser searches for the user under
                // this partner.
                _partnerId = tPartner.Id;

                SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  ValidateDomain() - OK");
            }
            catch (Exception ex)
            {
                var webMsg = ex.ToString();
                webMsg = AppendIpAddress(webMsg);
                WriteAuditRecord(null, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Error,
                    AuditAction.IdentityProviderLogin.Id, webMsg, string.Empty);

                SsoUtil.WriteDiagnosticTrace($"SSOLogin.aspx:  ValidateDomain() - {webMsg}");
                return false;
            }

            return true;
        }

        /// <summary>
        ///     Validate domain name to be used in the user login.
        /// </summary>
        private bool ValidateDomain(string domain)
        {
            // Opens its own connection because it runs on the first GET, when no handler
            // connection exists yet. Unlike the connection overload, it leaves _partnerId unset
            // and instead fills and disables the domain box.
            var conn = new Connection();
            SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  ValidateDomain(string domain) - Entry");
            try
            {
                var interfacePartner = new InterfacePartner();
                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    // find the partner associated with the domain.
                    try
                    {
                        // An unknown or empty domain gets an audit entry with the IP address and a
                        // generic message on screen, and the method returns false, which makes
                        // Page_Load redirect to blank.aspx.
                        SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  ValidateDomain(string domain) - oPa.GetDomain()");
                        var tPartner = interfacePartner.GetDomain(conn, domain);

                        if (null == tPartner)
                        {
                            string webMsg;
                            if (domain.IsNullOrEmpty())
                                webMsg = GetSystemMessage("frmTitleDefaultDomain_aspxMsgNoDomainSpecificedAudit")
                                    .Replace("%1", GetCallingIpAddress());
                            else
                                webMsg = GetSystemMessage("frmTitleDefaultDomain_aspxMsgInvalidDomainAudit")
                                    .Replace("%1", domain).Replace("%2", GetCallingIpAddress());

                            WriteAuditRecord(null, AuditResultCode.PartnerUserLoginFailedInvalidDomain.Code,
                                AuditSeverity.Warning, AuditAction.IdentityProviderLogin.Id, webMsg, string.Empty);

                            webMsg = GetSystemMessage("frmTitleDefaultDomain_aspxMsgInvalidDomain");
                            ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, webMsg, Color.Red);
                            return false;
                        }

                        var interfacePartnerSso = new InterfacePartnerSsoSettings();
                        var tSso = interfacePartnerSso.GetPartnerSsoSettingsByPartnerId(conn, tPartner.Id);

                        // The HasValue check means a null AllowSSO counts as not allowed, the same
                        // outcome as the text comparison in the other overload.
                        bool allowSSO = tSso != null && tSso.AllowSSO.HasValue && tSso.AllowSSO.ToString().Equals("1");
                        if (!allowSSO)
                        {
                            var webMsg = GetSystemMessage("frmTitleDefaultDomain_aspxMsgDomainNotEnabledForSSO")
                                .Replace("%1", domain).Replace("%2", GetCallingIpAddress());

                            WriteAuditRecord(null, AuditResultCode.PartnerUserLoginFailedInvalidDomain.Code,
                                AuditSeverity.Error, AuditAction.IdentityProviderLogin.Id, webMsg, string.Empty);

                            ssoWebUtil.DisplayLocalFormErrorMsg(
                                phErrorMsgBox,
                                webMsg,
                                Color.Red);
                        }

                        // do not hide domain name...
                        tbxDomain.Text = domain;

                        // The domain came from the URL or from single-tenant mode, so the user
                        // cannot edit it on the form.
                        tbxDomain.Enabled = false;
                    }
                    catch (Exception ex)
                    {
                        var webMsg = ex.ToString();
                        webMsg = AppendIpAddress(webMsg);
                        WriteAuditRecord(null, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Error,
                            AuditAction.IdentityProviderLogin.Id, webMsg, string.Empty);
                        return false;
                    }
                }
                else
                {
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox,
                        conn.GetLastError(),
                        Color.Red);
                }
            }
            catch (Exception ex)
            {
                ssoWebUtil.DisplayLocalFormErrorMsg(
                    phErrorMsgBox,
                    ex.Message,
                    Color.Red
                );
                return false;
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }

            return true;
        }

        /// <summary>
        /// In the password step, the domain, username and password are checked in that order; the
        /// first blank one gets its message and the focus, and the rest are not checked. In the
        /// code step, only the OTP box is required. Surrounding spaces count as content, so " "
        /// passes.
        /// </summary>
        private bool ValidateInputFields()
        {
            if (_state == LoginState.ValidateLocally)
            {
                if (string.IsNullOrEmpty(tbxDomain.Text))
                {
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox,
                        GetSystemMessage("frmTitleIdentityProvider_aspxMsgDomainBlank"),
                        Color.Red);
                    SetFocus(tbxDomain);
                    return false;
                }

                if (string.IsNullOrEmpty(tbxUser_Name.Text))
                {
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox,
                        GetSystemMessage("frmTitleIdentityProvider_aspxMsgUsernameBlank"),
                        Color.Red);
                    SetFocus(tbxUser_Name);
                    return false;
                }

                if (string.IsNullOrEmpty(tbxPassword.Text))
                {
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox,
                        GetSystemMessage("frmTitleIdentityProvider_aspxMsgPasswordBlank"),
                        Color.Red);
                    SetFocus(tbxPassword);
                    return false;
                }
            }
            else
            {
                if (string.IsNullOrEmpty(tbxOTPPassword.Text))
                {
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox,
                        GetSystemMessage("frmTitleIdentityProvider_aspxMsgOTPBlank"),
                        Color.Red);
                    SetFocus(tbxOTPPassword);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Signs the user in from a sessionToken query value without any form input. A token found
        /// in the activation table, and not of the FidoServer type, builds an spSession marked
        /// OTP-validated, renews the token, then either prepares the SAML post or redirects to the
        /// safe return URL, and returns true. No token, an unknown token, a FidoServer token or an
        /// exception all return false, so Page_Load goes on with the normal form.
        /// </summary>
        private bool ValidateSessionToken(object sender)
        {
            SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  ValidateSessionToken() - Entry");
            var sourceControl = sender as Control;

            if (sourceControl == null)
            {
                SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  ValidateSessionToken() - control == null");
                return false;
            }

            // The value is read through the sender's page, which is this page when Page_Load
            // passes itself.
            var mobileSessionToken = sourceControl.Page.Request.QueryString["sessionToken"];

            if (!mobileSessionToken.IsNullOrEmpty())
            {
                SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  ValidateSessionToken() - Session Token NOT null");

                var conn = new Connection();

                try
                {
                    if (conn.Connect(false))
                    {
                        conn.OpenConnection();

                        var interfacePartnerUserSsoactivation = new InterfacePartnerUserSsoActivation();

                        var tPartnerUserSsoactivation =
                            interfacePartnerUserSsoactivation.FindAccountByMobileSessionToken(conn,
                                mobileSessionToken);
                        // A FIDO server token is handed out before the second factor, so it signs no one in
                        if (tPartnerUserSsoactivation != null
                            && tPartnerUserSsoactivation.SessionTokenType != (short)SecureSSOSessionTokenTypeEnum.FidoServer)
                        {
                            // The user is loaded by the id stored with the token, and the new
                            // session takes that user's partner id.
                            var interfacePartUser = new InterfacePartnerUser();

                            var tPartnerUser =
                                interfacePartUser.Get(tPartnerUserSsoactivation.PartnerUserId);

                            SsoUtil.WriteDiagnosticTrace(
                                "SSOLogin.aspx:  ValidateSessionToken() - Session Token for username " +
                                tPartnerUser.LoginName);

                            var ospSession = new spSession
                            {
                                PartnerId = tPartnerUser.PartnerId,
                                OtpValidated = false,
                                IpAddress = SyleLioIpAddressUtility.GetIPAddress(Context).ToString(),
                                CurrentUser = tPartnerUser
                            };

                            // A token login counts as a completed second factor, so the session is
                            // marked validated before it is stored.
                            ospSession.OtpValidated = true;

                            Session[spSession.SESSION_CONST] = ospSession;

                            // Renewed so the token stays usable after this login.
                            interfacePartnerUserSsoactivation.RenewSecureSsoSession(conn,
                                tPartnerUserSsoactivation);

                            if (Session["SAMLRequest"] != null)
                            {
                                SsoUtil.WriteDiagnosticTrace(
                                    $"SSOLogin.aspx:  ValidateSessionToken() - POST - {Session["ReturnURL"]}");
                                PostToSSoService();
                            }
                            else
                            {
                                if (Session["ReturnURL"] == null)
                                {
                                    Session["ReturnURL"] = "~/default.aspx";
                                }

                                var safeReturnUrl = ssoWebUtil.GetSafeLocalReturnUrl(Session["ReturnURL"] as string, "~/default.aspx");
                                SsoUtil.WriteDiagnosticTrace($"SSOLogin.aspx:  ValidateSessionToken() - Redirect - {safeReturnUrl}");
                                Response.Redirect(safeReturnUrl, false);
                            }

                            return true;
                        }
                    }
                    else
                    {
                        SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  ValidateSessionToken() - Session Token null");
                    }
                }
                catch (Exception ex)
                {
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, ex.Message, Color.Red);
                }
                finally
                {
                    conn.CloseConnection();
                    conn.Dispose();
                }
            }

            SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  ValidateSessionToken() - Exit");
            return false;
        }

        /// <summary>
        /// The single entry point for credential checks. The directory type read inside decides how
        /// the password is verified.
        /// </summary>
        private TablePartnerUser ValidateSyleLioUser(Connection conn, string username, string pw)
        {
            return ValidateSyleLioUserDatabase(conn, username, pw);
        }

        /// <summary>
        /// The user record must exist under _partnerId in every directory mode. Only the password
        /// check differs: SyleLioId uses the partner-user logon, ActiveDirectory uses a domain
        /// bind, and Ldap uses the LDAP helper. Any failure writes an audit entry and returns null.
        /// A disabled account is refused even with a correct password. On success, the password
        /// field of the returned record is cleared and a success audit entry is written.
        /// </summary>
        private TablePartnerUser ValidateSyleLioUserDatabase(Connection conn, string username, string pw)
        {
            var sError = string.Empty;
            var adDomain = SyleLioClassLib.Configuration.SyleLioConfiguration.GetAppSetting(
                "System.DirectoryEndpoint");
            
            var validatedUsername = username;
            var interfacePartnerUser = new InterfacePartnerUser();
            
            SsoUtil.DirectoryType directoryType = SsoUtil.GetDirectoryType();
            SsoUtil.WriteDiagnosticTrace(
                $"SSOLogin.aspx:  ValidateSyleLioUserDatabase() DirectoryType={directoryType} DirectoryEndpoint={SyleLioClassLib.Configuration.SyleLioConfiguration.GetAppSetting("System.DirectoryEndpoint")}");


            if (directoryType == SsoUtil.DirectoryType.ActiveDirectory)
            {
                adDomain = SyleLioClassLib.Configuration.SyleLioConfiguration.GetAppSetting(
                    "System.DirectoryEndpoint");

                //  allow for tbxUser_Name.Text format of <domain>\<username> or <username>@<domain>
                var sTokens = username.Split(new[] { '\\' });
                // Only in Active Directory mode, a backslash form is split before the at form. For
                // example, "CORP\jdoe" gives domain "CORP" and user "jdoe", and "u@dom" gives
                // domain "dom" and user "u". Extra separators are ignored beyond the first two
                // tokens, so "A\b\c" gives domain "A" and user "b". Without a separator, the
                // configured endpoint stays as the domain.
                if (sTokens.Length > 1)
                {
                    adDomain = sTokens[0];
                    validatedUsername = sTokens[1];
                }
                else
                {
                    sTokens = username.Split(new[] { '@' });
                    if (sTokens.Length > 1)
                    {
                        adDomain = sTokens[1];
                        validatedUsername = sTokens[0];
                    }
                }
            }

            // The lookup uses the username after any domain part was stripped, so Active Directory
            // users are stored under the bare name.
            var tPartnerUser = interfacePartnerUser.FindPartnerUser(conn, _partnerId, validatedUsername, false);
            if (tPartnerUser != null)
            {
                if (directoryType == SsoUtil.DirectoryType.SyleLioId)
                {
                    // In SyleLioId mode, a null logon result means the password was wrong; the
                    // audit text names the username.
                    if (null == interfacePartnerUser.LogonPartnerUser(conn, _partnerId, validatedUsername, pw,
                        true, LoginUserTypeEnum.WebPortal, true, SyleLioIpAddressUtility.GetIPAddress(Context)))
                    {
                        sError = GetSystemMessage("PI_LOGIN_FAILED_INVALID_CREDS") + " Username=" + validatedUsername;
                    }
                }
                else
                {
                    try
                    {
                        switch (directoryType)
                        {
                            case SsoUtil.DirectoryType.ActiveDirectory:
                            {
                                // Check to see if they have supplied the default AD domain if the web.config file has not been set up with one.
                                if (string.IsNullOrEmpty(adDomain))
                                {
                                    // Active Directory mode needs a domain either from the
                                    // username or from System.DirectoryEndpoint; without one, the
                                    // bind is not attempted.
                                    sError =
                                        "Login failed. You selected Active Directory authentication but you did not specify a default domain name. Set System.DefaultAdDomain value=\"your_domain\" in web.config.";
                                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, sError, Color.Red);
                                    break;
                                }

                                // authenticate the user name and password against the windows domain
                                if (!DomainAuthentication.AuthenticateUser(adDomain, validatedUsername, pw,
                                    out var error))
                                {
                                    // The bind's own error text is shown and also becomes the
                                    // audit text below.
                                    sError = error;
                                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, sError, Color.Red);
                                }

                                break;
                            }
                            case SsoUtil.DirectoryType.Ldap:
                            {
                                // Ldap authentication
                                var ldapPath = string.Empty;
                                int ldapErrorCode = 0;
                                // For LDAP, the configured endpoint is passed as the server. The
                                // failure text, which repeats ldapPath and adds the error code, is
                                // audited but not displayed here; the caller shows the generic
                                // login-failed message.
                                if (!SyleLioClassLib.Util.AuthenticateLdapUser(adDomain, validatedUsername, pw, ref ldapPath, ref ldapErrorCode))
                                {
                                    sError = GetSystemMessage("frmTitleDefault_aspxMsgADLoginFailed");
                                    sError += ldapPath;
                                    sError += $" Ldap Error Code = {ldapErrorCode}";
                                    sError = sError + " Error = " + ldapPath;
                                }

                                break;
                            }
                            default:
                            {
                                sError =
                                    $"Login failed. Invalid System.DirectoryType{directoryType}. Set System.DirectoryType to SyleLioId or ActiveDirectory or Ldap in web.config.";
                                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, sError, Color.Red);
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception during the directory check is shown and audited without a
                        // user, and the method returns null straight away.
                        var msg = ex.Message;
                        ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, msg, Color.Red);
                        WriteAuditRecord(null, AuditResultCode.PartnerUserLoginFailed.Code, AuditSeverity.Error,
                            AuditAction.IdentityProviderLogin.Id, msg, string.Empty);
                        return null;
                    }
                }
            }
            else
            {
                sError = GetSystemMessage("PI_LOGIN_FAILED_INVALID_CREDS") + " Username=" + username;
            }

            // A missing user or any failure text ends the login. The audit entry is written
            // against the partner alone when there is no user record, and against the user
            // otherwise.
            if (tPartnerUser == null || !sError.IsNullOrEmpty())
            {
                var err = string.IsNullOrEmpty(sError) ? interfacePartnerUser.GetLastError() : sError;
                if (tPartnerUser == null)
                    WriteAuditRecord(_partnerId, -1, AuditResultCode.PartnerUserLoginFailed.Code,
                        AuditSeverity.Warning, AuditAction.IdentityProviderLogin.Id, err, string.Empty);
                else
                    WriteAuditRecord(tPartnerUser, AuditResultCode.PartnerUserLoginFailed.Code,
                        AuditSeverity.Warning, AuditAction.IdentityProviderLogin.Id, err, string.Empty);

                return null;
            }

            // A non-null DisabledDate refuses the login even when the password check passed. The
            // audit text includes the IP address.
            if (tPartnerUser.DisabledDate != null)
            {
                var error = GetSystemMessage("frmTitleDefault_aspxMsgLoginFailedAcctDisabled");
                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, error, Color.Red);
                error = AppendIpAddress(error);
                WriteAuditRecord(tPartnerUser, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Error,
                    AuditAction.IdentityProviderLogin.Id, error, string.Empty);
                return null;
            }

            // this is not used and should be cleared out from memeory
            tPartnerUser.LoginPassword = string.Empty;

            // Written only after every check has passed, as the audit record of the first factor.
            WriteAuditRecord(tPartnerUser, AuditResultCode.Success.Code, AuditSeverity.Informational,
                AuditAction.IdentityProviderLogin.Id, "Username and password credentials have been validated.", string.Empty);

            return tPartnerUser;
        }

        /// <summary>
        /// Static page methods called from script. EnableSession lets them read the spSession
        /// stored by the page. Without a session they return a FormatAjaxResponse JSON error;
        /// otherwise they pass the session and current context to SendPushHelper, whose string is
        /// returned unchanged.
        /// </summary>
        [System.Web.Services.WebMethod(EnableSession = true)]
        public static string CancelPushMethod()
        {
            if (HttpContext.Current.Session[spSession.SESSION_CONST] == null)
                return FormatAjaxResponse(AuditResultCode.NoPushTokenForUser.Code, "no session");

            var oHelper = new SendPushHelper();
            var ospSession = (spSession)HttpContext.Current.Session[spSession.SESSION_CONST];
            return oHelper.CancelPush(ospSession, HttpContext.Current);
        }

        /// <summary>
        /// Polled from the page while a push answer is pending. It uses the same no-session reply
        /// code as the cancel and send-code methods.
        /// </summary>
        [System.Web.Services.WebMethod(EnableSession = true)]
        public static string CheckPushStatusMethod()
        {
            if (HttpContext.Current.Session[spSession.SESSION_CONST] == null)
                return FormatAjaxResponse(AuditResultCode.NoPushTokenForUser.Code, "no session");

            var oHelper = new SendPushHelper();
            var ospSession = (spSession)HttpContext.Current.Session[spSession.SESSION_CONST];
            return oHelper.CheckPushStatusMethod(ospSession, HttpContext.Current);
        }

        /// <summary>
        /// Requires an spSession in Session. It returns the FidoServer token that EnterSecondFactor
        /// stored on that session for the page script to use.
        /// </summary>
        [System.Web.Services.WebMethod(EnableSession = true)]
        public static string CreateFidoServerSessionToken()
        {
            var ospSession = (spSession)HttpContext.Current.Session[spSession.SESSION_CONST];
            return ospSession.SessionToken;
        }

        /// <summary>
        /// Sends a one-time code through SendPushHelper for the delivery method chosen in the
        /// browser. It has the same session rule as the other page methods.
        /// </summary>
        [System.Web.Services.WebMethod(EnableSession = true)]
        public static string SendOtpMethod(short deliveryMethod)
        {
            if (HttpContext.Current.Session[spSession.SESSION_CONST] == null)
                return FormatAjaxResponse(AuditResultCode.NoPushTokenForUser.Code, "no session");

            var oHelper = new SendPushHelper();
            var ospSession = (spSession)HttpContext.Current.Session[spSession.SESSION_CONST];
            return oHelper.SendOtpMethod(deliveryMethod, ospSession, HttpContext.Current);
        }

        /// <summary>
        /// Its no-session reply uses the PartnerLoginFailed code, unlike the other page methods,
        /// which use the NoPushTokenForUser code.
        /// </summary>
        [System.Web.Services.WebMethod(EnableSession = true)]
        public static string SendPushMethod(short deliveryMethod)
        {
            if (HttpContext.Current.Session[spSession.SESSION_CONST] == null)
                return FormatAjaxResponse(AuditResultCode.PartnerLoginFailed.Code, "no session");

            var oHelper = new SendPushHelper();
            var ospSession = (spSession)HttpContext.Current.Session[spSession.SESSION_CONST];
            return oHelper.SendPushMethod(deliveryMethod, ospSession, HttpContext.Current);
        }
    }
}
