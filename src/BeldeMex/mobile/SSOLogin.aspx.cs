/*
 * Runs an identity-provider login page that takes a user through a password step and then a
 * one-time-code, push or FIDO second factor. It also handles two shortcut entries: a mobile
 * sessionToken in the query string, and an EAM handoff whose login hint fixes the user. Page_Load
 * rebuilds the form step from ViewState["LoginState"], and btnLogin_Click then runs either the
 * credential check (AuthenticateUserCredentials, then EnterSecondFactor) or the OTP check. The
 * steps share state through Session: the spSession under SESSION_CONST, "2famode", "save_domain",
 * "ReturnURL", "SAMLRequest" and the AMR keys. A successful login either fills SsoBody/SsoPost
 * with an auto-submitting POST form, when a SAMLRequest is pending, or redirects to a local return
 * URL. Static page methods let the page script check, cancel or send pushes and OTPs, and fetch
 * the FIDO server token.
 */
using System;
using System.Configuration;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text;
using System.Drawing;
using SyleLioClassLib;
using SyleLioClassLib.Models;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Crypto;
using SyleLioClassLib.Utility;
using System.Web.Services;
using Newtonsoft.Json;

namespace BeldeMex.mobile
{
    public class SSOLogin : spCommonPage
    {
        protected System.Web.UI.HtmlControls.HtmlHead Head1;
        protected HtmlForm form1;
        protected System.Web.UI.HtmlControls.HtmlImage ssologo;
        protected PlaceHolder phErrorMsgBox;
        protected Label lblDomain;
        protected TextBox tbxDomain;
        protected Label lblUser_Name;
        protected TextBox tbxUser_Name;
        /// <summary>
        /// ValidatePassword and ValidateTwoFactor are the containers whose Visible flags switch the
        /// form between the password step and the one-time-code step; every state change in this
        /// class sets them as a pair.
        /// </summary>
        protected HtmlGenericControl ValidatePassword;
        protected Label lblPassword;
        protected TextBox tbxPassword;
        protected HtmlGenericControl ValidateTwoFactor;
        protected Label lblOTP;
        protected TextBox tbxOTPPassword;
        protected ImageButton btTapAuthPush;
        protected ImageButton btnEMailOTP;
        protected ImageButton btnSendSMSOTP;
        protected ImageButton btSMSPush;
        protected ImageButton btVoicePush;
        protected ImageButton btnSendVoiceOTP;
        protected Label lblInstructions;
        protected PlaceHolder PlaceHolder1;
        protected Button btnLogin;
        protected HtmlInputButton btnUseFidoToken;
        protected CheckBox chkAlwaysUseFidoSecurityKey;
        protected HtmlInputButton btnCancelPush;
        protected LinkButton btnForgot;
        protected Label lblCopy;
        protected Label lblBuildDate;

        /// <summary>
        /// The form's current step. Page fields do not survive between requests, so the value is
        /// round-tripped through ViewState["LoginState"], and ValidateLocally, as the first member,
        /// is also the default value.
        /// </summary>
        public enum LoginState { ValidateLocally, ValidateTwoFactor };
        /// <summary>
        /// SsoBody and SsoPost stay empty unless PostToSSoService runs; it puts the hidden SAML
        /// form markup in SsoBody and the script that submits it in SsoPost.
        /// </summary>
        public String SsoBody = string.Empty;
        public String SsoPost = string.Empty;
        /// <summary>
        /// Per-request copy of the login step. Page_Load sets it from ViewState before any click
        /// handler runs, so btnLogin_Click, ValidateInputFields and RegisterShowSignScriptBlock all
        /// see the restored step.
        /// </summary>
        private LoginState _state;

        /// <summary>
        /// -1 means no partner has been resolved yet. The value is set by
        /// ValidateDomain(Connection, string), by the two-factor postback branch of Page_Load from
        /// the session user, and by TryStartEamSecondFactor; Get2FaLoginMethods returns an empty
        /// channel list for -1.
        /// </summary>
        private int _partnerId = -1;
        /// <summary>
        /// True until both an spSession and the "2famode" flag are in session. EnterSecondFactor
        /// sets "2famode", so from then on the FIDO cookie name, the checkbox and the script
        /// variables switch from passwordless to second-factor values.
        /// </summary>
        private bool IsFirstFactor
        {
            get { return Session[spSession.SESSION_CONST] == null || Session["2famode"] == null; }
        }

        /// <summary>
        /// Writes the pending SAMLRequest and ReturnURL session values, or a null marker for each,
        /// to the diagnostic trace so a login run can be followed request by request.
        /// </summary>
        private void TraceSessionVars()
        {
            SsoUtil.WriteDiagnosticTrace(Session["SAMLRequest"] == null ? "SSOLogin.aspx: TraceSessionVars() - Session[SAMLRequest] == null" : string.Format("SSOLogin.aspx: TraceSessionVars() - Session[\"SAMLRequest\"]={0}", Session["SAMLRequest"]));
            SsoUtil.WriteDiagnosticTrace(Session["ReturnURL"] == null ? "SSOLogin.aspx: TraceSessionVars() - Session[ReturnURL] == null" : string.Format("SSOLogin.aspx: TraceSessionVars() - Session[\"ReturnURL\"]={0}", Session["ReturnURL"]));
        }

        /// <summary>
        /// Order matters here: labels first, then the mobile sessionToken shortcut, then the config
        /// check, then the EAM handoff on the first GET, and only then the normal form setup for a
        /// GET or a postback.
        /// </summary>
        protected void Page_Load(object sender, System.EventArgs e)
        {
            SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  Page_Load() - Entry");
            TraceSessionVars();

            // Captions and tooltips are reassigned from the message table on every request,
            // including postbacks, before any early return.
            lblUser_Name.Text = GetSystemMessage("frmTitleIdentityProvider_aspxLabelUsername");
            lblOTP.Text = GetSystemMessage("frmTitleIdentityProvider_aspxLabelOTP");
            btnForgot.Text = GetSystemMessage("frmTitleIdentityProvider_aspxLabelForgotPassword");
            lblPassword.Text = GetSystemMessage("frmTitleIdentityProvider_aspxLabelPassword");
            btnUseFidoToken.Value = GetSystemMessage("frmTitleEnterOTP_aspxButtonValidateU2F");
            lblCopy.Text = GetSystemMessage("frmCopyright");
            btnCancelPush.Value = GetSystemMessage("frmTitleEnterOTP_aspxButtonCancelPush");
            lblBuildDate.Text = ssoWebUtil.SetBuildDate();
            btTapAuthPush.ToolTip = GetSystemMessage("frmTitleEnterOTP_aspxLabelPushAuth");
            btSMSPush.ToolTip = GetSystemMessage("frmTitleEnterOTP_aspxLabelSendSMSPush");
            btnEMailOTP.ToolTip = GetSystemMessage("frmTitleEnterOTP_aspxLabelSendEmail");
            btVoicePush.ToolTip = GetSystemMessage("frmTitleEnterOTP_aspxLabelVoicePush");
            btnSendVoiceOTP.ToolTip = GetSystemMessage("frmTitleEnterOTP_aspxLabelSendVoiceOTP");
            btnSendSMSOTP.ToolTip = GetSystemMessage("frmTitleEnterOTP_aspxLabelSendSMS");
            // A valid sessionToken in the query string signs the user in and redirects or posts at
            // once, so all form setup below is skipped.
            if (ValidateSessionToken(sender) == true)  // This is an endpoint to the mobile app
            {
                SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  Page_Load() ValidateSessionToken()==true ");
                return;
            }
            SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  Page_Load() - Get2FaLoginMethods()");
            TraceSessionVars();

            // When the app secrets are missing, only the error is shown; no domain, state or FIDO
            // setup runs, so a login attempt on that page has no state to work from.
            if (!SsoUtil.CheckConfigSettings())
            {
                SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  CheckConfigSettings() web.config does not have <appsecrets> set up corretly. Database or encryption keys not set. ");
                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleIdentityProvider_aspxMsgBadConfig"), Color.Red);
            }
            else
            {
                // When the user is sent here from Entra in EAM mode, the authenticate-out handoff already initialized
                // the session and the authn request context (login_hint/sub, correlation state). Skip the domain/username
                // form and go straight to second-factor MFA; the login hint determines the user, never a typed name.
                if (!IsPostBack && TryStartEamSecondFactor())
                {
                    SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  Page_Load() - handled as EAM second-factor flow.");
                    return;
                }

                if (IsPostBack == false)
                {
                    SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx: IsPostBack() == false. User logging in.");
                    TraceSessionVars();
                    // Seeds ViewState with the default step, ValidateLocally, so the first
                    // postback finds a stored step.
                    ViewState["LoginState"] = _state;
                    // In single-tenant mode you find the domain and other settings from the data entered by the installer during setup and stored in the database.
                    string singleTenant = SsoUtil.GetSingleTenantMode();
                    bool btnVisible;
                    // The domain comes from the single-tenant setting when that is set, and only
                    // otherwise from the d query value, trimmed and lower-cased. Example: no
                    // single tenant and d=" Acme.COM " gives "acme.com".
                    if (!Request.QueryString["d"].IsNullOrEmpty() || !singleTenant.IsNullOrEmpty())
                    {
                        SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx: User logging in for Request.QueryString[\"d\"] = " + Request.QueryString["d"] + " singleTenant=" + singleTenant + ".");
                            string lclDomain;
                            if (!singleTenant.IsNullOrEmpty())
                            {
                                lclDomain = singleTenant.ToString();
                            }
                            else
                            {
                                lclDomain = Request.QueryString["d"].Trim().ToLower();
                            }
                        SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx: User logging in domain=" + lclDomain + ".");
                        // This overload opens its own connection, and on success it also fills and
                        // disables tbxDomain. Redirect with endResponse true ends the request, so
                        // the following return is a fallback only.
                        if (ValidateDomain(lclDomain) == false)
                        {
                            Response.Redirect("blank.aspx", true);
                            return;
                        }

                        tbxDomain.Text = lclDomain;

                        // Remembered so a later first request without d, or a return from the
                        // forgot-password page, can refill the domain box.
                        Session["save_domain"] = lclDomain;
                    }
                    else
                    {
                        // No d value and no single tenant: the domain saved by an earlier attempt
                        // or by btnForgot_Click is reused, if any.
                        if (string.IsNullOrEmpty((string)Session["save_domain"]) == false)
                        {
                            tbxDomain.Text = (string)Session["save_domain"];
                        }
                    }

                    // In single tenant mode the single tenant domain is used instead of a domain entered by the user,
                    // so the domain field is hidden and the user only sees username and password.
                    if (singleTenant.IsNullOrEmpty() == false)
                    {
                        tbxDomain.Visible = false;
                        lblDomain.Visible = false;
                    }

                    // On the first request the FIDO controls belong to passwordless first-factor
                    // login. The postback branch below relabels them for the second factor.
                    btnVisible = FidoConfig.PasswordlessEnabled();
                    btnUseFidoToken.Visible = btnVisible;
                    chkAlwaysUseFidoSecurityKey.Visible = btnVisible;
                    chkAlwaysUseFidoSecurityKey.Text = GetSystemMessage("frmTitleLogin_aspxAlwaysUsePasskeyKey");
                    btnUseFidoToken.Value = GetSystemMessage("frmTitleEnterOTP_aspxButtonUseFidoPasskeyToken");

                    // Only SyleLio-ID mode lets users reset the directory password from this page.
                    btnForgot.Visible = SsoUtil.GetDirectoryType() == SsoUtil.DirectoryType.SyleLioId;
                }
                else
                {
                    // A postback restores the step, and the click handlers then rely on _state and
                    // _partnerId as set here.
                    SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx: IsPostBack() == true. User is being authenticated.");
                    TraceSessionVars();

                    // No stored step, for example after the view state was lost, falls back to the
                    // password step.
                    if (ViewState["LoginState"] == null)
                    {
                        _state = LoginState.ValidateLocally;
                        ViewState["LoginState"] = _state;
                    }
                    else
                    {
                        _state = (LoginState)ViewState["LoginState"];

                        // The two-factor step is kept only while the session still holds the
                        // partner user. If the session has expired between steps, the form drops
                        // back to the password step and ViewState is reset to match.
                        TablePartnerUser tPartnerUser = ssoWebUtil.GetSessionPartnerUser(this);
                        if (_state == LoginState.ValidateTwoFactor && tPartnerUser != null)
                        {
                            // Restores the partner id from the session user, because
                            // btnLogin_Click and SendOtp look up the partner by _partnerId on this
                            // postback.
                            _partnerId = tPartnerUser.PartnerId;
                            tbxUser_Name.Enabled = false;
                            tbxDomain.Enabled = false;
                            tbxOTPPassword.Visible = true;
                            lblOTP.Visible = true;
                            ValidatePassword.Visible = false;
                            ValidateTwoFactor.Visible = true;
                        }
                        else
                        {
                            tbxUser_Name.Enabled = true;
                            tbxDomain.Enabled = true;
                            tbxOTPPassword.Visible = false;
                            lblOTP.Visible = false;
                            ValidatePassword.Visible = true;
                            ValidateTwoFactor.Visible = false;
                            _state = LoginState.ValidateLocally;
                            ViewState["LoginState"] = _state;
                        }
                    }

                    // On every postback the FIDO controls are labelled for second-factor security
                    // keys, replacing the passwordless labels set on the first request.
                    bool btnVisible = FidoConfig.SecondFactorEnabled();
                    chkAlwaysUseFidoSecurityKey.Text = GetSystemMessage("frmTitleLogin_aspxAlwaysUseSecurityKey");
                    btnUseFidoToken.Visible = btnVisible;
                    btnUseFidoToken.Value = GetSystemMessage("frmTitleEnterOTP_aspxButtonUseFidoToken");
                    chkAlwaysUseFidoSecurityKey.Visible = btnVisible;
                    SsoUtil.WriteDiagnosticTrace(string.Format("SSOLogin.aspx:  IsPostBack() == true. User being authenticated. State ={0}", _state));
                }

                // If this page was entered via the native EAM second-factor flow (set up in
                // TryStartEamSecondFactor), the authenticating user is already fixed by the login
                // hint. Keep the username immutable and the password/login controls unreachable.
                if (Session["EamSecondFactor"] != null)
                {
                    ApplyEamFieldProtection();
                }

                SetPageTitle();
            }
        }

        /// <summary>
        /// Runs after the click handlers, so IsFirstFactor already reflects a "2famode" flag set by
        /// EnterSecondFactor during this request.
        /// </summary>
        protected void Page_PreRender(object sender, EventArgs e)
        {
            ShowFidoScriptBlock();

            string cookieName = IsFirstFactor ? "AlwaysUseFidoPasswordless" : "AlwaysUseFidoSecondFactor";
            bool userLoggedOut;
            // A missing or unparsable value parses as false, so the checkbox is then restored from
            // its cookie.
            bool.TryParse(Session["UserLoggedOut"]?.ToString(), out userLoggedOut);
            if (userLoggedOut)
            {
                // Skip re-setting the checkbox after the user has logged out
                return;
            }

            // The checkbox is ticked only when the cookie exists and holds exactly "true"; the
            // cookie name depends on whether the page is in the first- or second-factor phase.
            chkAlwaysUseFidoSecurityKey.Checked = Request.Cookies[cookieName] != null && Request.Cookies[cookieName].Value == "true";
        }

        protected void btnForgot_Click(object sender, System.EventArgs e)
        {
            // Keeps the typed domain in session before leaving the page, so a later GET without d
            // can refill it.
            Session["save_domain"] = tbxDomain.Text;
            Response.Redirect("~/SAML/ForgotPassword.aspx",true);
        }

        /// <summary>
        /// One handler for both steps: in ValidateLocally it checks the domain and password, then
        /// either finishes a single-factor login or starts the second factor; otherwise it checks
        /// the typed OTP and finishes the login.
        /// </summary>
        protected void btnLogin_Click(object sender, System.EventArgs e)
        {
            // The handler owns this connection; the finally block closes and disposes it on every
            // path, including after a Response.Redirect with endResponse false has returned.
            Connection conn = new Connection();

            SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  btnLogin_Click - Entry");
            TraceSessionVars();

            try
            {
                if (conn.Connect() == false)
                {
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, conn.GetLastError(), Color.Red);
                    RegisterShowSignScriptBlock(false);
                    return;
                }

                conn.OpenConnection();

                InterfacePartnerSettings oPs = new InterfacePartnerSettings();

                // The fields required depend on _state: domain, username and password in the
                // password step, only the OTP in the two-factor step.
                if (ValidateInputFields() == false)
                {
                    RegisterShowSignScriptBlock(false);
                    return;
                }

                if (_state == LoginState.ValidateLocally)
                {
                    SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  btnLogin_Click - LoginState.ValidateLocally");

                    // Saved before the credentials are checked, so the domain is kept even when
                    // the attempt fails.
                    Session["save_domain"] = tbxDomain.Text;

                        SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  btnLogin_Click - ValidateUser()");
                        // On success this also sets _partnerId through ValidateDomain, and the
                        // settings and device lookups below depend on it. A null result means the
                        // reason has already been shown to the user.
                        spSession ospSession = AuthenticateUserCredentials(conn);

                        if (ospSession == null)
                        {
                            RegisterShowSignScriptBlock(false);
                            return;
                        }
                        // Password factor succeeded (records "pwd" for the SAMLResponse AuthnContextClassRef).
                        SsoUtil.RecordAuthMethod(Session, "pwd");

                        SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  btnLogin_Click - oPsso.GetPartnerSsoSettingsByPartnerId()");
                        InterfacePartnerSsoSettings oPsso = new InterfacePartnerSsoSettings();
                        TablePartnerSSOSettings tPartnerSsoSettings = oPsso.GetPartnerSsoSettingsByPartnerId(conn, _partnerId);
                        
                        // Single-factor login is allowed only when AllowSingleFactor prints as
                        // "1". Any other value, and a missing settings row, keeps it false.
                        bool singleFactorAllow = false;
                        if (tPartnerSsoSettings != null)
                        {
                            if (tPartnerSsoSettings.AllowSingleFactor.ToString().Equals("1"))
                            {
                                singleFactorAllow = true;
                            }
                        }

                        SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  btnLogin_Click - GetSyleLioUserDevice()");
                        // A null device list is read as the user having no second-factor device.
                        TableDevice[] tDevice = SsoUtil.GetSyleLioUserDevices(conn, ospSession.CurrentUser.Id);
                        // The session is stored before branching, so the second-factor postbacks,
                        // the page methods and GetSessionPartnerUser can find the user.
                        ospSession.Initialize(conn);
                        Session[spSession.SESSION_CONST] = ospSession;

                        if (tDevice == null)
                        {
                            SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  btnLogin_Click - tDevice == null");
                            if (singleFactorAllow)
                            {
                                SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  btnLogin_Click - IsPasswordExpired()");
                                // Falls back to the default partner settings when the partner has
                                // no row of its own, so the expiry check always has settings to
                                // test.
                                TablePartnerSettings tPartnerSettings = oPs.FindPartnerSettingsByPartnerId(conn, _partnerId) ?? oPs.GetDefaultSettings();
                                // IsPasswordExpired has already issued the redirect to
                                // ChangePassword.aspx; returning here keeps later code from
                                // writing a second response.
                                if (IsPasswordExpired(tPartnerSettings, ospSession.CurrentUser) == true)
                                {
                                    return;
                                }

                                SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  btnLogin_Click - CheckPolicy()");

                                if (CheckPolicy())
                                {
                                    // A pending SAML request is answered by the auto-posting form
                                    // built in PostToSSoService rather than by a redirect.
                                    if (Session["SAMLRequest"] != null)
                                    {
                                        SsoUtil.WriteDiagnosticTrace(string.Format("SSOLogin.aspx:  POST - {0}", Session["ReturnURL"]));

                                        // Build and return a Html page that will POST to the SP
                                        PostToSSoService();
                                    }
                                    else
                                    {
                                        if (Session["ChangePasswordInProgress"] != null)
                                        {
                                            SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  CHANGEPASSWORD - ");
                                            Response.Redirect("~/ChangePassword.aspx", false);
                                            return;
                                        }
                                        //default to single factor login.
                                        ospSession.OtpValidated = true;
                                        SsoUtil.WriteDiagnosticTrace(string.Format("SSOLogin.aspx:  REDIRECT - {0}", Session["ReturnURL"]));
                                        WriteAuditRecord(ospSession.CurrentUser, AuditResultCode.Success.Code, AuditSeverity.Informational, AuditAction.IdentityProviderLogin.Id, "Single factor was allowed.");

                                        // The stored return URL goes through
                                        // GetSafeLocalReturnUrl, with "~/default.aspx" as the
                                        // fallback.
                                        string returnUrl = ssoWebUtil.GetSafeLocalReturnUrl(Session["ReturnURL"] as string, "~/default.aspx");
                                        Response.Redirect(returnUrl, false);
                                    }
                                }
                                else
                                {
                                    string message = GetSystemMessage("frmTitleIdentityProvider_aspxMsgNotPermitted");
                                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, message, Color.Red);
                                    RegisterShowSignScriptBlock(false);
                                    // WriteAuditRecord User not permitted to login
                                    WriteAuditRecord(ospSession.CurrentUser, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Error, AuditAction.IdentityProviderLogin.Id, message);
                                }

                                // we are done here, bail out	
                                return;
                            }

                            // The user has devices disabled or none at all, and single factor is
                            // not allowed, so the password success is not enough. The failure is
                            // shown and audited against the user.
                            string errorMsg = GetSystemMessage("frmTitleIdentityProvider_aspxMsgNoTwoFactorDevice");
                            ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, errorMsg, Color.Red);
                            RegisterShowSignScriptBlock(false);

                            // WriteAuditRecord - No Device After Password login
                            WriteAuditRecord(ospSession.CurrentUser, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Error, AuditAction.IdentityProviderLogin.Id, errorMsg);
                            return;
                        }

                        SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  btnLogin_Click - tDevice != null");
                        // Switches the page to the OTP step, shows the device challenge, and sets
                        // ViewState so the next click takes the else branch below.
                        EnterSecondFactor(conn, ospSession, oPs, tDevice);
                }
                else
                {
                    // OTP step. _partnerId was restored in Page_Load from the session user.
                    RegisterShowSignScriptBlock(false);

                    InterfacePartner oPa = new InterfacePartner();
                    InterfacePartnerUser oPu = new InterfacePartnerUser();

                    TablePartner tPartner = oPa.GetPartner(conn, _partnerId);
                    if (tPartner == null)
                    {
                        // A missing partner or user resets the stored step, so the next postback
                        // shows the password form.
                        ViewState["LoginState"] = LoginState.ValidateLocally;
                        ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, GetSystemMessage("No Partner"), Color.Red);
                        return;
                    }

                    TablePartnerUser tPartnerUser = ssoWebUtil.GetSessionPartnerUser(this);
                    if (tPartnerUser == null)
                    {
                        ViewState["LoginState"] = LoginState.ValidateLocally;
                        ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, GetSystemMessage("No User"), Color.Red);
                        return;
                    }

                    // The OTP is checked against the session user's login name, not the disabled
                    // username box.
                    AuthServerApi authServerApi = new AuthServerApi {AdminAuthRequest = true, IpAddressData = GetIpAddressData(), ApiKeyName = "SyleLioID SAML2 IdP"};
                    if (authServerApi.ValidateOtp(conn, tPartner, tPartnerUser.LoginName, tbxOTPPassword.Text) == false)
                    {
                        var errorMsg = GetSystemMessage("frmTitleIdentityProvider_aspxMsgInvalidOTP");
                        ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, errorMsg, Color.Red);
                        return;
                    }

                    // OTP step-up succeeded. Use the AMR recorded by the dispatch path, or else
                    // resolve it from the primary device that challenged this user.
                    string otpAmr = Session["OtpDeliveryAmr"] as string;
                    if (otpAmr.IsNullOrEmpty())
                    {
                        int primaryDeviceType = Session["PrimaryDeviceType"] is int ? (int)Session["PrimaryDeviceType"] : -1;
                        otpAmr = SyleLioClassLib.Authentication.SamlAuthContextMapper.ResolveChannelAmr(
                            (DeviceTypesEnum)primaryDeviceType, (MobileUsage)null, (SendPushMessageDeliveryMethod?)null);
                    }
                    SsoUtil.RecordAuthMethod(Session, otpAmr);
                    // Cleared after use, so a later OTP login in the same session does not inherit
                    // this channel.
                    Session["OtpDeliveryAmr"] = null;

                    string auditLogMessage = GetSystemMessage("frmTitleIdentityProvider_aspxMsgUserLoggedIn");
                    auditLogMessage = AppendIdentityProviderType(auditLogMessage);
                    auditLogMessage = AppendIpAddress(auditLogMessage);
                    WriteAuditRecord(tPartnerUser, AuditResultCode.Success.Code, AuditSeverity.Informational, AuditAction.IdentityProviderLogin.Id, auditLogMessage);

                    // Picks a default target only when none is pending: the change-password page
                    // while a change is in progress, the default page otherwise.
                    if (Session["ReturnURL"] == null)
                    {
                        SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  Session[ReturnURL] == null");
                        if (Session["ChangePasswordInProgress"] == null)
                        {
                            Session["ReturnURL"] = "~/default.aspx";
                        }
                        else
                        {
                            Session["ReturnURL"] = "~/ChangePassword.aspx";
                        }
                    }
                    // If the session no longer passes CheckSessionState, the user is sent back to
                    // a fresh login page and the stored step is reset.
                    if (ssoWebUtil.CheckSessionState(this) == false)
                    {
                        Response.Redirect("SSOLogin.aspx", false);
                        ViewState["LoginState"] = LoginState.ValidateLocally;
                        return;
                    }

                    ((spSession)Session[spSession.SESSION_CONST]).OtpValidated = true;
                    TablePartnerSettings tPartnerSettings = oPs.FindPartnerSettingsByPartnerId(conn, _partnerId) ?? oPs.GetDefaultSettings();
                    if (IsPasswordExpired(tPartnerSettings, tPartnerUser) == true)
                    {
                        return;
                    }

                    if (Session["ChangePasswordInProgress"] != null)
                    {
                        SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  CHANGEPASSWORD - ");
                        Response.Redirect("~/ChangePassword.aspx", false);
                        return;
                    }

                    // A pending SAMLRequest is answered with the auto-posting form; otherwise the
                    // user is redirected to the checked local return URL.
                    if (Session["SAMLRequest"] != null)
                    {
                        SsoUtil.WriteDiagnosticTrace(string.Format("SSOLogin.aspx:  POST - {0}", Session["ReturnURL"]));

                        // POST authentication response to 3rd party service provider
                        PostToSSoService();
                    }
                    else
                    {
                        SsoUtil.WriteDiagnosticTrace(string.Format("SSOLogin.aspx:  REDIRECT - {0}", Session["ReturnURL"]));
                        string returnUrl = ssoWebUtil.GetSafeLocalReturnUrl(Session["ReturnURL"] as string, "~/default.aspx");
                        Response.Redirect(returnUrl, false);
                    }
                }
            }
            catch (Exception ex)
            {
                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, ex.Message, Color.Red);
                RegisterShowSignScriptBlock(false);
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }
        }

        /// <summary>
        /// Runs as a postback change event. The cookie name follows the same first- or
        /// second-factor choice as Page_PreRender, so each phase keeps its own preference.
        /// </summary>
        protected void chkAlwaysUseFidoSecurityKey_CheckedChanged(Object sender, EventArgs e)
        {
            string cookieName = IsFirstFactor ? "AlwaysUseFidoPasswordless" : "AlwaysUseFidoSecondFactor";

            if (chkAlwaysUseFidoSecurityKey.Checked == true)
            {
                // Cookie was already used in http request
                if (Request.Cookies[cookieName] != null)
                {
                    // Updating the request cookie too keeps Page_PreRender, later in this request,
                    // in step with the new choice.
                    Request.Cookies[cookieName].Value = "true";
                }

                // Update cookie in the response
                if (Response != null)
                {
                    // The Response.Cookies indexer creates the cookie if it is absent. No Expires
                    // value is set, so the browser keeps it only for its current session.
                    Response.Cookies[cookieName].Value = "true";
                }

                return;
            }
            else
            {
                // Cookie was already used in http request
                if (Request.Cookies[cookieName] != null)
                {
                    Request.Cookies[cookieName].Value = "false";
                }

                // Update cookie in the response
                if (Response != null)
                {
                    // Unticking writes "false" and an expiry of yesterday, which makes the browser
                    // drop the cookie.
                    Response.Cookies[cookieName].Value = "false";
                    Response.Cookies[cookieName].Expires = DateTime.Now.AddDays(-1);
                }
            }

            return;
        }

        /// <summary>
        /// The three image buttons differ only in the delivery method they pass to SendOtp.
        /// </summary>
        protected void SendEmail_Click(object sender, ImageClickEventArgs e)
        {
            SendOtp(SendOtpDeliveryMethod.Email);
        }

        protected void SendSMS_Click(object sender, ImageClickEventArgs e)
        {
            SendOtp(SendOtpDeliveryMethod.Sms);
        }

        protected void SendVoice_Click(object sender, ImageClickEventArgs e)
        {
            SendOtp(SendOtpDeliveryMethod.VoiceCall);
        }

        /// <summary>
        /// Checks the domain, which also sets _partnerId, then the username and password for the
        /// configured directory. On success it builds an spSession carrying the domain and caller
        /// IP. Every failure returns null after a message has been shown.
        /// </summary>
        private spSession AuthenticateUserCredentials(Connection conn)
        {
            string errorMsg;
            try
            {
                SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  AuthenticateUserCredentials() - Entry ");
                if (ValidateDomain(conn, tbxDomain.Text) == true)
                {
                    SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  AuthenticateUserCredentials() - Entry ");

                    TablePartnerUser tPartnerUser = ValidateSyleLioUser(conn, tbxUser_Name.Text, tbxPassword.Text);

                    if (tPartnerUser == null)
                    {
                        SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  AuthenticateUserCredentials() - tPartnerUser == null");
                    }
                    else
                    {
                        spSession ospSession = ssoWebUtil.CreateSessionObject(tPartnerUser, tbxDomain.Text, SyleLioIpAddressUtility.GetIPAddress(Context).ToString());

                        // HostedInstall is cleared only when Installation.Hosted is "NO" or
                        // "FALSE" in any case, or exactly "0". Any other value, or a missing
                        // setting, leaves the value CreateSessionObject gave it.
                        string cloudInstall = ConfigurationManager.AppSettings["Installation.Hosted"];
                        if (!cloudInstall.IsNullOrEmpty())
                        {
                            if (cloudInstall.Equals("NO", StringComparison.OrdinalIgnoreCase) ||
                                    cloudInstall.Equals("FALSE", StringComparison.OrdinalIgnoreCase) ||
                                    cloudInstall.Equals("0"))
                            {
                                ospSession.HostedInstall = false;
                            }
                        }

                        SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  AuthenticateUserCredentials() - return ospSession ");
                        return ospSession;
                    }
                }
                else
                {
                    SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  AuthenticateUserCredentials() - invalid domain " + tbxDomain.Text);
                    return null;
                }
            }
            catch (Exception ex)
            {
                string message = GetSystemMessage("frmTitleIdentityProvider_aspxMsgOTPSent") + ex.Message;
                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, message, Color.Red);
                SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  AuthenticateUserCredentials() - Exception " + ex.Message);
                return null;
            }

            // Reached only when the credential check returned null. The generic login-failed
            // message is added on top of any message the validator has already shown.
            errorMsg = GetSystemMessage("frmTitleIdentityProvider_aspxMsgLoginFailed");
            ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, errorMsg, Color.Red);
            SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  AuthenticateUserCredentials() - " + errorMsg);
            return null;
        }

        private bool CheckPolicy()
        {
            return true;
        }

        /// <summary>
        /// Native EAM second-factor entry point.
        /// 
        /// When this page is reached from the EAM authenticate-out handoff, the session already carries
        /// the EAM authn request (<see cref="BeldeMex.Eam.EamAuthContext"/>, login_hint/sub) and a
        /// partner context. Rather than asking the user for a domain + user name (which would let the
        /// end user substitute a different identity for the MFA step), this method resolves the user
        /// strictly from the login hint, builds the spSession the second-factor flow needs, locks the
        /// username/domain fields, and dispatches the user's enrolled second factor.
        ///
        /// Returns true when the page was handled as an EAM flow,
        /// false when the page should fall through to the normal domain/username login form.
        /// </summary>
        private bool TryStartEamSecondFactor()
        {
            // Without an EAM context in session, the page carries on as the normal domain,
            // username and password form.
            BeldeMex.Eam.EamAuthContext ctx = Session["EamAuthContext"] as BeldeMex.Eam.EamAuthContext;
            if (ctx == null)
            {
                return false;
            }

            // A fully authenticated IdP session already exists: only apply the defensive
            // lockdown so the form cannot be used to establish a different login.
            if (Session[spSession.SESSION_CONST] != null)
            {
                ApplyEamFieldProtection();
                return false;
            }

            SsoUtil.WriteDiagnosticTrace(string.Format("SSOLogin.aspx:  TryStartEamSecondFactor - EAM context present. domain={0} partnerId={1}",
                ctx.Domain, ctx.PartnerId));

            // The login hint is used first and the subject claim second. The user is never taken
            // from form input.
            string eamHint = ctx.Request?.LoginHint;
            if (eamHint.IsNullOrEmpty())
            {
                eamHint = ctx.Request?.Subject;
            }
            // Returns true even on failure, so Page_Load stops and shows only the error with the
            // inputs hidden.
            if (eamHint.IsNullOrEmpty())
            {
                // No hint means we cannot safely bind this MFA to a user, so fail closed.
                SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  TryStartEamSecondFactor - no login_hint/sub in EAM request. Failing closed.");
                WriteAuditRecord(ctx.PartnerId, -1, AuditResultCode.PartnerUserLoginFailed.Code, AuditSeverity.Critical, AuditAction.IdentityProviderLogin.Id,
                    "EAM second-factor rejected: Entra supplied no login_hint/sub for domain '" + ctx.Domain + "'. The External Authentication Method request cannot be bound to a user.");
                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleIdentityProvider_aspxMsgLoginFailed"), Color.Red);
                HideLoginInputs();
                return true;
            }

            // This connection is owned here and closed in finally, separate from the connections
            // the helpers open themselves.
            Connection conn = new Connection();
            try
            {
                if (conn.Connect() == false)
                {
                    SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  TryStartEamSecondFactor - DB connect failed. Failing closed.");
                    WriteAuditRecord(ctx.PartnerId, -1, AuditResultCode.DatabaseError.Code, AuditSeverity.Emergency, AuditAction.IdentityProviderLogin.Id,
                        "EAM second-factor aborted: database connection failed while resolving login_hint for domain '" + ctx.Domain + "'. ERROR=" + conn.GetLastError());
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, conn.GetLastError(), Color.Red);
                    HideLoginInputs();
                    return true;
                }
                conn.OpenConnection();

                InterfacePartnerUser oPu = new InterfacePartnerUser();
                // The hint may match either an email address or a login name, but only under the
                // partner carried by the EAM context.
                TablePartnerUser tPartnerUser = oPu.FindPartnerUserByEmailOrLoginName(conn, ctx.PartnerId, eamHint);
                if (tPartnerUser == null)
                {
                    SsoUtil.WriteDiagnosticTrace(string.Format("SSOLogin.aspx:  TryStartEamSecondFactor - no user matched hint under partnerId={0}. Failing closed.",
                        ctx.PartnerId));
                    WriteAuditRecord(ctx.PartnerId, -1, AuditResultCode.PartnerUserNotFound.Code, AuditSeverity.Critical, AuditAction.IdentityProviderLogin.Id,
                        "EAM second-factor rejected: no SyleLio user matches the Entra login_hint for domain '" + ctx.Domain + "'. The user must be provisioned/synced before MFA can be performed.");
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleIdentityProvider_aspxMsgLoginFailed"), Color.Red);
                    HideLoginInputs();
                    return true;
                }

                // Set from the matched user row, so later postbacks and lookups use that user's
                // partner.
                _partnerId = tPartnerUser.PartnerId;

                TableDevice[] tDevice = SsoUtil.GetSyleLioUserDevices(conn, tPartnerUser.Id);
                // Unlike the password path, an empty device array is rejected here as well as a
                // null one.
                if (tDevice == null || tDevice.Length == 0)
                {
                    SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  TryStartEamSecondFactor - user has no MFA device. Failing closed.");
                    WriteAuditRecord(tPartnerUser, AuditResultCode.NoDevicesDefined.Code, AuditSeverity.Critical, AuditAction.IdentityProviderLogin.Id,
                        "EAM second-factor rejected: user matched from login_hint has no enrolled MFA device (domain '" + ctx.Domain + "'). The user must enroll a second-factor device.");
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleIdentityProvider_aspxMsgNoTwoFactorDevice"), Color.Red);
                    HideLoginInputs();
                    return true;
                }

                // The session is built from the EAM context's domain and the matched user, with no
                // password check, and then marked with "pwd" like the password path.
                spSession ospSession = ssoWebUtil.CreateSessionObject(tPartnerUser, ctx.Domain, SyleLioIpAddressUtility.GetIPAddress(Context).ToString());
                ospSession.Initialize(conn);
                Session[spSession.SESSION_CONST] = ospSession;

                // Record "pwd" so the resulting SAML response carries the first-factor AuthnContextClassRef.
                SsoUtil.RecordAuthMethod(Session, "pwd");

                tbxUser_Name.Text = tPartnerUser.LoginName;

                // Mark this login flow as an EAM second-factor flow and pin the form fields.
                Session["EamSecondFactor"] = "1";
                ApplyEamFieldProtection();

                InterfacePartnerSettings oPs = new InterfacePartnerSettings();
                // Puts the page in the two-factor step, shows the first device's challenge, and
                // stores ValidateTwoFactor in ViewState, so the user's next submit checks the OTP.
                EnterSecondFactor(conn, ospSession, oPs, tDevice);

                // Page_Load returns early for this flow and skips its own SetPageTitle call, so
                // the title is set here.
                SetPageTitle();
                return true;
            }
            catch (Exception ex)
            {
                // Any unexpected error fails closed: it is audited at Emergency severity against
                // the context's partner, and the inputs are hidden.
                SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  TryStartEamSecondFactor - Exception " + ex.Message);
                WriteAuditRecord(ctx.PartnerId, -1, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Emergency, AuditAction.IdentityProviderLogin.Id,
                    "EAM second-factor aborted by unexpected error for domain '" + ctx.Domain + "'. ERROR=" + ex.Message);
                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleIdentityProvider_aspxMsgLoginFailed"), Color.Red);
                HideLoginInputs();
                return true;
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }
        }

        /// <summary>
        /// Defensive lockdown for the EAM flow: pins the username, hides the domain and
        /// the password input, and shows the FIDO controls when FIDO is enabled.
        /// </summary>
        private void ApplyEamFieldProtection()
        {
            tbxUser_Name.Enabled = false;
            tbxDomain.Visible = false;
            lblDomain.Visible = false;
            ValidatePassword.Visible = false;
            btnForgot.Visible = false;

            // When both FIDO modes are enabled, the passwordless labels win. Example: passwordless
            // off and second factor on gives the security-key labels.
            bool btnVisible = FidoConfig.PasswordlessEnabled();
            bool btnVisible2 = FidoConfig.SecondFactorEnabled();
            bool showFidoToggle = btnVisible || btnVisible2;
            btnUseFidoToken.Visible = showFidoToggle;
            chkAlwaysUseFidoSecurityKey.Visible = showFidoToggle;
            if (btnVisible)
            {
                btnUseFidoToken.Value = GetSystemMessage("frmTitleEnterOTP_aspxButtonUseFidoPasskeyToken");
                chkAlwaysUseFidoSecurityKey.Text = GetSystemMessage("frmTitleLogin_aspxAlwaysUsePasskeyKey");
            }
            else if (btnVisible2)
            {
                btnUseFidoToken.Value = GetSystemMessage("frmTitleEnterOTP_aspxButtonUseFidoToken");
                chkAlwaysUseFidoSecurityKey.Text = GetSystemMessage("frmTitleLogin_aspxAlwaysUseSecurityKey");
            }
        }

        /// <summary>
        /// Hides every login input and action, so after a fail-closed EAM error only the message in
        /// phErrorMsgBox remains to be seen.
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
            btnLogin.Visible = false;
            btnForgot.Visible = false;
            btnUseFidoToken.Visible = false;
            chkAlwaysUseFidoSecurityKey.Visible = false;
            lblInstructions.Visible = false;
        }

        /// <summary>
        /// Asks the user to enter their second factor
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="ospSession"></param>
        /// <param name="interfacePartnerSettings"></param>
        /// <param name="devices"></param>
        private void EnterSecondFactor(Connection conn, spSession ospSession, InterfacePartnerSettings interfacePartnerSettings, TableDevice[] devices)
        {
            // Key provider settings are fetched for the user's partner, because an OCRA device
            // needs them to compute its challenge.
            KeyProviderInfo km = interfacePartnerSettings.GetKeyProviderInfo(conn, ospSession.CurrentUser.PartnerId);
            // The first device in the array is treated as the primary one. Its challenge, or the
            // plain enter-code prompt, is shown in the message box, and its type is kept for the
            // AMR fallback in btnLogin_Click.
            GetServerChallenge(conn, devices[0], km);
            Session["PrimaryDeviceType"] = devices[0].DeviceType;

            tbxUser_Name.Enabled = false;
            tbxDomain.Enabled = false;
            ValidatePassword.Visible = false;
            ValidateTwoFactor.Visible = true;
            // The step is saved to ViewState here, so the next postback restores the two-factor
            // form in Page_Load.
            _state = LoginState.ValidateTwoFactor;
            ViewState["LoginState"] = _state;

            // All channel buttons are hidden first, then each one is shown only when the helper
            // finds its method in the comma-split list. An empty list, which includes _partnerId
            // -1, leaves every button hidden.
            string channels = Get2FaLoginMethods(ospSession.CurrentUser.PartnerId);
            SetAllLoginMethods(false);

            if (!channels.IsNullOrEmpty())
            {
                string[] loginMethodsAllowed = channels.Split(',');

                btnSendVoiceOTP.Visible = SendOTPDeliveryMethodsExtensions.IsSendOtpDeliveryMethodAllowed(loginMethodsAllowed, SendOtpDeliveryMethod.VoiceCall);
                btnEMailOTP.Visible = SendOTPDeliveryMethodsExtensions.IsSendOtpDeliveryMethodAllowed(loginMethodsAllowed, SendOtpDeliveryMethod.Email);
                btnSendSMSOTP.Visible = SendOTPDeliveryMethodsExtensions.IsSendOtpDeliveryMethodAllowed(loginMethodsAllowed, SendOtpDeliveryMethod.Sms);

                btSMSPush.Visible = SendOTPDeliveryMethodsExtensions.IsPushDeliveryMethodAllowed(loginMethodsAllowed, SendPushMessageDeliveryMethod.SMSPush);
                btTapAuthPush.Visible = SendOTPDeliveryMethodsExtensions.IsPushDeliveryMethodAllowed(loginMethodsAllowed, SendPushMessageDeliveryMethod.TapAuthPush);
                btVoicePush.Visible = SendOTPDeliveryMethodsExtensions.IsPushDeliveryMethodAllowed(loginMethodsAllowed, SendPushMessageDeliveryMethod.VoicePush);
            }

            InterfacePartnerUserSsoActivation repo = new InterfacePartnerUserSsoActivation();
            // The page script's FIDO server session (CreateFidoServerSessionToken), made before the second factor
            TablePartnerUserSSOActivation activation = repo.CreateSecureSsoSession(conn, ospSession.CurrentUser.PartnerId,
                ospSession.CurrentUser.Id, 20, SecureSSOSessionTokenTypeEnum.FidoServer);

            if (tbxOTPPassword.Visible)
            {
                tbxOTPPassword.Focus();
            }

            btnForgot.Visible = false;
            // Stored on the session, where CreateFidoServerSessionToken hands it to the page
            // script.
            ospSession.SessionToken = activation.SSOMobileSessionToken;

            // Makes IsFirstFactor false, so the script block, the FIDO cookie and the checkbox
            // switch to second-factor mode.
            Session["2famode"] = "2";
            ShowFidoScriptBlock();
            SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  EnterSecondFactor - _state " + _state.ToString());
        }

        /// <summary>
        /// Builds one numeric JSON member with a leading space, and a trailing comma unless it is
        /// the last. Example: ("errorCode", 7, false) gives ` "errorCode": 7,`.
        /// </summary>
        private static string CreateJsonIntProperty(string prop, int val, bool lastProp)
        {
            string jsonProp = " \"" + prop + "\": " + val.ToString();

            if (!lastProp)
                jsonProp += ",";
            return jsonProp;
        }

        /// <summary>
        /// The value is escaped with JavaScriptStringEncode, so quotes and backslashes in a message
        /// cannot break the JSON string.
        /// </summary>
        private static string CreateJsonStringProperty(string prop, string val, bool lastProp)
        {
            string jsonProp = " \"" + prop + "\": \"" + System.Web.HttpUtility.JavaScriptStringEncode(val) + "\"";
            if (!lastProp)
                jsonProp += ",";
            return jsonProp;
        }

        /// <summary>
        /// Example: (7, "no session") gives `{ "errorCode": 7, "errorMessage": "no session"}`, the
        /// shape the page methods return when there is no session.
        /// </summary>
        private static string FormatAjaxResponse(int errorCode, string errorMsg)
        {
            var ajaxString = new StringBuilder();
            ajaxString.Append("{");
            ajaxString.Append(CreateJsonIntProperty("errorCode", errorCode, false));
            ajaxString.Append(CreateJsonStringProperty("errorMessage", errorMsg, true));
            ajaxString.Append("}");
            return ajaxString.ToString();
        }

        /// <summary>
        /// Returns the partner's RadiusClientIPList value, which EnterSecondFactor splits on commas
        /// as the allowed channel list. It opens its own connection and returns an empty string for
        /// -1, a missing partner, a failed connect or any exception.
        /// </summary>
        private static string Get2FaLoginMethods(int partnerId)
        {
            if (-1 == partnerId)
            {
                return string.Empty;
            }

            string loginMethods = string.Empty;
            Connection conn = new Connection();
            try
            {
                if (conn.Connect() == true)
                {
                    conn.OpenConnection();
                    InterfacePartner oPa = new InterfacePartner();
                    TablePartner tPartner = oPa.GetPartner(conn, partnerId);
                    if (tPartner != null && !tPartner.RadiusClientIPList.IsNullOrEmpty())
                    {
                        loginMethods = tPartner.RadiusClientIPList;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }

            return loginMethods;
        }

        /// <summary>
        /// Matrix-card and OCRA devices need a server-computed challenge, which is put in place of
        /// %1 in the prompt; any other device just gets the enter-code prompt. The OTP box and the
        /// two-factor state are set only when no challenge failed.
        /// </summary>
        private bool GetServerChallenge(Connection conn, TableDevice device, KeyProviderInfo km)
        {
            if (device.DeviceType == (int)DeviceTypesEnum.MatrixcodeCalculator || device.OTPType == (int)OtpAuthenticationOption.Ocra)
            {
                string errorMsg = GetSystemMessage(device.OTPType != (int)OtpAuthenticationOption.Ocra ? 
                    "frmTitleIdentityProvider_aspxMsgEnterMatrixCode" : 
                    "frmTitleIdentityProvider_aspxMsgEnterOCRACode");
                AuthServerApi authServerApi = new AuthServerApi {AdminAuthRequest = true, IpAddressData = GetIpAddressData(), ApiKeyName = "SyleLioID SAML2 IdP"};
                string matrixChallenge = string.Empty;

                if (device.DeviceType == (int)DeviceTypesEnum.MatrixcodeCalculator)
                {
                    // The challenge text comes back through the ref argument; an empty return
                    // value counts as failure, and the OTP box stays hidden.
                    if (authServerApi.CalculateServerChallengeMatrix(device, ref matrixChallenge).IsNullOrEmpty())
                    {
                        ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleIdentityProvider_aspxMsgErrorGettingChallenge"), Color.Red);
                        return false;
                    }

                    errorMsg = errorMsg.Replace("%1", matrixChallenge);
                }

                if (device.OTPType == (int)OtpAuthenticationOption.Ocra)
                {
                    OathAuthenticationApi oauthApi = new OathAuthenticationApi();
                    matrixChallenge = authServerApi.CalculateServerChallenge(km, device, oauthApi);

                    if (matrixChallenge.IsNullOrEmpty())
                    {
                        ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleIdentityProvider_aspxMsgErrorGettingChallenge"), Color.Red);
                        return false;
                    }

                    errorMsg = errorMsg.Replace("%1", matrixChallenge);
                }

                // Use white to get the user's attention to read the challenge
                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, errorMsg, Color.White);
            }
            else
            {
                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleIdentityProvider_aspxMsgEnterOTPCode"), Color.White);
            }

            lblOTP.Visible = true;
            tbxOTPPassword.Visible = true;
            tbxUser_Name.Enabled = false;
            // Stores the two-factor step in ViewState even when called from the EAM flow, so the
            // next postback checks an OTP.
            ViewState["LoginState"] = LoginState.ValidateTwoFactor;
            return true;
        }

        /// <summary>
        /// Expiry is checked only when the partner sets PasswordExpirationDays. A user with no
        /// expiry date counts as expired, and so does one whose date is at or before now; for
        /// example, a date of yesterday makes the compare return 1. The redirect uses endResponse
        /// false, so the caller must return on true.
        /// </summary>
        private bool IsPasswordExpired(TablePartnerSettings partnerSettings, TablePartnerUser partnerUser)
        {
            if (partnerSettings.PasswordExpirationDays != null)
            {
                if (partnerUser.PasswordExpirationDate == null)
                {
                    SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  PASSWORD EXPIRED CHANGEPASSWORD - ");
                    Session["Password Expired"] = true;
                    Response.Redirect("~/ChangePassword.aspx", false);
                    return true;
                }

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
        /// Opens its own connection and reports whether the session user has a FidoU2fHid device.
        /// No session user, a failed connect or any exception gives false.
        /// </summary>
        private bool IsThereFidoU2FDevices()
        {
            bool fidoU2FDevices = false;
            InterfaceDevice oDev = new InterfaceDevice();

            Connection conn = new Connection();

            try
            {
                if (conn.Connect() == true)
                {
                    conn.OpenConnection();

                    TablePartnerUser tPartnerUser = ssoWebUtil.GetSessionPartnerUser(this);
                    if (tPartnerUser != null)
                    {
                        TableDevice tD1 = oDev.FindDeviceByDeviceType(conn, tPartnerUser.Id, (int)DeviceTypesEnum.FidoU2fHid);
                        if (tD1 != null)
                            fidoU2FDevices = true;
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

            return fidoU2FDevices;
        }

        /// <summary>
        /// The form posts the stored SAMLRequest to the stored ReturnURL; both are
        /// attribute-encoded, and a missing value becomes an empty string through Convert.ToString.
        /// </summary>
        private bool PostToSSoService()
        {
            StringBuilder postform = new StringBuilder();
            postform.Append("<form id=\"mySSOForm\" name=\"mySSOForm\" action=\"" + System.Web.HttpUtility.HtmlAttributeEncode(Convert.ToString(Session["ReturnURL"])) + "\" method=\"post\">");
            postform.Append("<input type=\"submit\" id=\"SubmitSso\" name=\"SubmitSso\" value=\"SubmitSso\">");
            postform.Append("<input type=\"hidden\" id=\"SAMLRequest\" name=\"SAMLRequest\" value=\"" + System.Web.HttpUtility.HtmlAttributeEncode(Convert.ToString(Session["SAMLRequest"])) + "\">");
            postform.Append("</form>");

            SsoBody = postform.ToString();

            try
            {
                postform.Clear();
                postform.Append("<script type=\"text/javascript\">");
                postform.Append("document.forms.mySSOForm.submit()");
                postform.Append("</script>");

                SsoPost = postform.ToString();
            }
            catch (Exception ex)
            {
                SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx: Exception creating javascript. " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Registers a startup script that hides the option panels and buttons, starts a ticker
        /// that adds a dot group every second and restarts once its text passes 70 characters, then
        /// at once posts back as btnLogin. It needs elements with the ids ticker, OtpOptions,
        /// AuthOptions, btnLogin, hplForgotPassword and btnUseFidoToken in the page.
        /// </summary>
        private void RegisterPushPostBackScriptBlock()
        {
            StringBuilder sb = new StringBuilder();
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
        /// autoSignActive is false in the password step and takes the argument in the two-factor
        /// step. showSign needs a database lookup through IsThereFidoU2FDevices each time this
        /// runs.
        /// </summary>
        private void RegisterShowSignScriptBlock(bool fidoActive)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<script type=\"text/javascript\">\n");

            sb.Append("  var FidoActive=true; \n");

            if (_state != LoginState.ValidateTwoFactor)
            {
                sb.Append("  var autoSignActive=false; \n");
            }
            else
            {
                sb.Append("  var autoSignActive= " + fidoActive.ToString().ToLower() + ";\n");
            }

            sb.Append("  var showSign=" + IsThereFidoU2FDevices().ToString().ToLower() + "; \n");

            sb.Append("function checkShowSign()\n");
            sb.Append("{\n");
            sb.Append("}\n");

            sb.Append("</script>");

            // Uses the same type and key, "ShowSign", as ShowFidoScriptBlock. ClientScriptManager
            // keeps only the first block registered under a given type and key in a request.
            ClientScript.RegisterClientScriptBlock(GetType(), "ShowSign", sb.ToString());
        }

        /// <summary>
        /// Sends an OTP through the auth server to the session user of the partner restored in
        /// _partnerId, and shows whether it was sent.
        /// </summary>
        private void SendOtp(SendOtpDeliveryMethod sm)
        {
            Connection conn = new Connection();
            try
            {
                if (conn.Connect() == false)
                {
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleEnterOPT_aspxMsgDbConnection"), Color.Red);
                    return;
                }

                conn.OpenConnection();

                InterfacePartner oPa = new InterfacePartner();
                InterfacePartnerUser oPu = new InterfacePartnerUser();

                TablePartner tPartner = oPa.GetPartner(conn, _partnerId);
                if (tPartner == null)
                {
                    GetSystemMessage("No Partner");
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, GetSystemMessage("No Partner") , Color.Red);
                    return;
                }

                TablePartnerUser tPartnerUser = ssoWebUtil.GetSessionPartnerUser(this);
                if (tPartnerUser == null)
                {
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, GetSystemMessage("No Partner User"), Color.Red);
                    return;
                }

                AuthServerApi authServerApi = new AuthServerApi {AdminAuthRequest = true, IpAddressData = GetIpAddressData(), ApiKeyName = "SyleLioID SAML2 IdP"};
                bool success = authServerApi.SendOtp(conn, tPartner, tPartnerUser.LoginName, string.Empty, string.Empty, (short) sm);
                if (success == true)
                {
                    // Only SMS and voice record an AMR value here. Email leaves OtpDeliveryAmr
                    // unset, so btnLogin_Click falls back to the primary device type mapping.
                    switch (sm)
                    {
                        case SendOtpDeliveryMethod.Sms:
                            Session["OtpDeliveryAmr"] = "sms";
                            break;
                        case SendOtpDeliveryMethod.VoiceCall:
                            Session["OtpDeliveryAmr"] = "tel";
                            break;
                    }
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleIdentityProvider_aspxMsgOTPSent"), Color.Green);
                }
                else
                {
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleIdentityProvider_aspxMsgOTPSendFailed"), Color.Red);
                }
            }
            catch (Exception ex)
            {
                string lastError = "System Error: " + ex.Message;
                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, lastError, Color.Red);

                lastError = AppendIpAddress(lastError);
                RegisterShowSignScriptBlock(false);
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }
        }

        /// <summary>
        /// Unlike SendOtp, the partner comes from the session partner id rather than _partnerId.
        /// The push account name defaults to a fixed label unless Server.PushAccountName is set,
        /// and the return URL is left empty unless Server.PushRelyingPartyAppAuthURL is set, in
        /// which case the partner id is appended.
        /// </summary>
        private bool SendPush(short deliveryMethod)
        {
            InterfacePartner oPa = new InterfacePartner();
            Connection conn = new Connection();
            try
            {
                if (conn.Connect() == false)
                {
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleEnterOPT_aspxMsgDbConnection"), Color.Red);
                    return false;
                }

                conn.OpenConnection();

                TablePartner tPartner = oPa.GetPartner(conn, ssoWebUtil.GetSessionPartnerId(this));
                if (tPartner == null)
                {
                    string noPartnerMsg = GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushQuestionFailed") + " tPartner=null";
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, noPartnerMsg, Color.Red);
                    noPartnerMsg = AppendIpAddress(noPartnerMsg);

                    WriteAuditRecord(null, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Critical, AuditAction.AdminLogin.Id, noPartnerMsg);
                    return false;
                }

                string accountName = "SP Admin Portal";
                string returnURL = string.Empty;

                string accountNameKey = SyleLioConfiguration.GetAppSetting("Server.PushAccountName");
                if (!string.IsNullOrWhiteSpace(accountNameKey))
                {
                    accountName = accountNameKey;
                }

                string returnUrlKey = SyleLioConfiguration.GetAppSetting("Server.PushRelyingPartyAppAuthURL");
                if (!string.IsNullOrWhiteSpace(returnUrlKey))
                {
                    returnURL = returnUrlKey + "?Id=" + tPartner.Id;
                }
                AuthServerApi authServerApi = new AuthServerApi { IpAddressData = GetIpAddressData(), ApiKeyName = "SyleLioID SAML2 IdP", AdminAuthRequest=true };
                bool success = authServerApi.SendPushMessage(conn, tPartner, ssoWebUtil.GetSessionPartnerUser(this).LoginName, string.Empty,
                    deliveryMethod, accountName, ssoWebUtil.GetSessionPartnerUser(this).LoginName, "Login", returnURL, string.Empty, string.Empty, out string reqId);
                string errorMsg = authServerApi.ErrorMsg;

                if (success == false)
                {
                    // When the user has no push token, the auth server's own error text is shown;
                    // other failures show a localized message chosen by delivery method.
                    if (authServerApi.ErrorCode != AuditResultCode.NoPushTokenForUser)
                        errorMsg = (deliveryMethod == (short)SendPushMessageDeliveryMethod.SMSPush)
                            ? GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushQuestionFailed")
                            : GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushApp");

                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, errorMsg, Color.Red);
                    errorMsg = errorMsg + authServerApi.ErrorMsg;
                    errorMsg = AppendIpAddress(errorMsg);

                    WriteAuditRecord(ssoWebUtil.GetSessionPartnerUser(this), AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Critical, AuditAction.AdminLogin.Id, errorMsg);
                    return false;
                }

                // The three push methods mark a push as in progress, keep the request id and the
                // AMR for the smartphone device, and register the script that posts back while the
                // user approves on the phone.
                switch (deliveryMethod)
                {
                    case (short)SendPushMessageDeliveryMethod.TapAuthPush:
                    case (short)SendPushMessageDeliveryMethod.SMSPush:
                    case (short)SendPushMessageDeliveryMethod.VoicePush:
                        ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleEnterOTP_aspxMsgSendPushQuestion"), Color.Green);
                        Session["SmsPushQuestionInProgress"] = true;
                        Session["SmsPushAuthUserReqId"] = reqId;
                        // Capture the dispatch channel's AMR so the IdP can stamp it on the assertion when the
                        // user approves on their mobile.
                        TablePartnerUser pushSessionUser = ssoWebUtil.GetSessionPartnerUser(this);
                        // The smartphone device is looked up only to pass its MobileUsage to the
                        // AMR mapper; with no session user, or no such device, null is passed.
                        TableDevice pushDevice = pushSessionUser == null ? null : new InterfaceDevice().FindDeviceByDeviceType(conn, pushSessionUser.Id, (int)DeviceTypesEnum.SmartPhone);
                        Session["SmsPushAuthAmr"] = SyleLioClassLib.Authentication.SamlAuthContextMapper.ResolveChannelAmr(
                            DeviceTypesEnum.SmartPhone,
                            pushDevice?.MobileUsage,
                            (SendPushMessageDeliveryMethod)deliveryMethod);
                        RegisterPushPostBackScriptBlock();
                        ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, "Waiting for you to authenticate on your mobile....", Color.Blue);
                        break;
                    default:
                        ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleEnterOTP_aspxMsgPushOtp"), Color.Green);
                        break;
                }
            }
            catch (Exception ex)
            {
                string lastError = ex.Message;
                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, (deliveryMethod == (short)SendPushMessageDeliveryMethod.SMSPush)
                        ? GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushQuestionFailed")
                        : GetSystemMessage("frmTitleEnterOPT_aspxMsgSendPushFailed"), Color.Red);
                lastError = AppendIpAddress(lastError);

                WriteAuditRecord(ssoWebUtil.GetSessionPartnerUser(this), AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Critical, AuditAction.AdminLogin.Id, lastError);
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }

            return false;
        }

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
            Title = GetSystemMessage("frmTitleIdentityProviderPrefix") + @" : " + GetSystemMessage("frmTitleIdentityProvider_aspxMsgLogin");
        }

        /// <summary>
        /// In the first factor the script asks for FIDO user verification and always shows the FIDO
        /// button. In the second factor verification is not required, and the button is shown only
        /// when the user has a FidoU2fHid device.
        /// </summary>
        private void ShowFidoScriptBlock()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<script type=\"text/javascript\">\n");
            sb.Append("  var FidoActive=true;\n");
            // This configuration matters for passwordless and second-factor functionality.
            if (IsFirstFactor)
            {
                sb.Append("  var RequireFidoUserVerification=true;\n");
                sb.Append("  var showUseFidoBtn=true;\n");
            }
            else
            {
                sb.Append("  var RequireFidoUserVerification=false;\n");
                sb.Append("  var showUseFidoBtn=").Append(IsThereFidoU2FDevices().ToString().ToLower()).Append(";\n");
            }
            sb.Append("</script>");

            ClientScript.RegisterClientScriptBlock(GetType(), "ShowSign", sb.ToString());
        }

        /// <summary>
        /// This is the overload the credential check uses, on the caller's connection. It requires
        /// a partner for the domain and AllowSSO printing as "1", audits each rejection with the
        /// caller's IP, and sets _partnerId only on success.
        /// </summary>
        private bool ValidateDomain(Connection conn, String domain)
        {
            String errorMsg;
            InterfacePartner oPa = new InterfacePartner();

            SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  ValidateDomain(Connection conn, string domain) - Entry");

            try
            {
                SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  ValidateDomain() -  oPa.GetDomain");
                TablePartner tPartner = oPa.GetDomain(conn, domain);
                if (tPartner == null)
                {
                    SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  ValidateDomain() - tPartner == null");
                    String msg;
                    // An empty domain gets its own audit text, with only the IP in %1. Otherwise
                    // %1 is the domain and %2 the IP.
                    if (domain.IsNullOrEmpty())
                    {
                        msg = GetSystemMessage("frmTitleDefaultDomain_aspxMsgNoDomainSpecificedAudit").Replace("%1", GetCallingIpAddress());
                    }
                    else
                    {
                        msg = GetSystemMessage("frmTitleDefaultDomain_aspxMsgInvalidDomainAudit").Replace("%1", domain).Replace("%2", GetCallingIpAddress());
                    }
                    WriteAuditRecord(null, AuditResultCode.PartnerUserLoginFailedInvalidDomain.Code, AuditSeverity.Error, AuditAction.IdentityProviderLogin.Id, msg);

                    errorMsg = GetSystemMessage("frmTitleDefaultDomain_aspxMsgInvalidDomain");
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, errorMsg, Color.Red);
                    SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  ValidateDomain() - " + errorMsg);
                    return false;
                }

                InterfacePartnerSsoSettings oPsso = new InterfacePartnerSsoSettings();
                TablePartnerSSOSettings tPartnerSsoSettings = oPsso.GetPartnerSsoSettingsByPartnerId(conn, tPartner.Id);

                bool allowSSO = false;
                if (tPartnerSsoSettings != null)
                {
                    if (tPartnerSsoSettings.AllowSSO.ToString().Equals("1"))
                    {
                        allowSSO = true;
                    }
                }

                if (allowSSO == false)
                {
                    String msg = GetSystemMessage("frmTitleDefaultDomain_aspxMsgDomainNotEnabledForSSO").Replace("%1", domain).Replace("%2", GetCallingIpAddress());
                    WriteAuditRecord(null, AuditResultCode.PartnerUserLoginFailedInvalidDomain.Code, AuditSeverity.Error, AuditAction.IdentityProviderLogin.Id, msg);
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, msg, Color.Red);
                    return false;
                }

                _partnerId = tPartner.Id;
                SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  ValidateDomain() - OK");
            }
            catch (Exception ex)
            {
                // Exceptions are audited with the full exception text and IP, but no message is
                // shown on the form here.
                String errorMessage = ex.ToString();
                errorMessage = AppendIpAddress(errorMessage);

                WriteAuditRecord(null, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Critical, AuditAction.IdentityProviderLogin.Id, errorMessage);
                SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  ValidateDomain() - " + errorMessage);
                return false;
            }

            return true;
        }

        /// <summary>
        /// This is the first-request overload. It opens its own connection, does not set
        /// _partnerId, and on reaching the end fills and disables tbxDomain with the domain it was
        /// given.
        /// </summary>
        private bool ValidateDomain(String domain)
        {
            Connection conn = new Connection();

            SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  ValidateDomain(string domain) - Entry");

            try
            {
                InterfacePartner oPa = new InterfacePartner();
                if (conn.Connect() == false)
                {
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, conn.GetLastError(), Color.Red);
                    return false;
                }
                
                conn.OpenConnection();
                try
                {
                    SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  ValidateDomain(string domain) - oPa.GetDomain()");
                    TablePartner tPartner = oPa.GetDomain(conn, domain);
                    if (tPartner == null)
                    {
                        String msg;
                        if (domain.IsNullOrEmpty())
                        {
                            msg = GetSystemMessage("frmTitleDefaultDomain_aspxMsgNoDomainSpecificedAudit").Replace("%1", GetCallingIpAddress());
                        }
                        else
                        {
                            msg = GetSystemMessage("frmTitleDefaultDomain_aspxMsgInvalidDomainAudit").Replace("%1", domain).Replace("%2", GetCallingIpAddress());
                        }
                        WriteAuditRecord(null, AuditResultCode.PartnerUserLoginFailedInvalidDomain.Code, AuditSeverity.Error, AuditAction.IdentityProviderLogin.Id, msg);

                        string errorMsg = GetSystemMessage("frmTitleDefaultDomain_aspxMsgInvalidDomain");
                        ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, errorMsg, Color.Red);
                        return false;
                    }

                    InterfacePartnerSsoSettings oPsso = new InterfacePartnerSsoSettings();
                    TablePartnerSSOSettings tPartnerSsoSettings = oPsso.GetPartnerSsoSettingsByPartnerId(conn, tPartner.Id);

                    // AllowSSO is nullable here: null gives false, and a value is accepted only if
                    // it prints as "1". Example: 1 gives true, 0 gives false.
                    bool allowSSO = (tPartnerSsoSettings != null) && tPartnerSsoSettings.AllowSSO.HasValue && tPartnerSsoSettings.AllowSSO.ToString().Equals("1");

                    if (allowSSO == false)
                    {
                        String msg = GetSystemMessage("frmTitleDefaultDomain_aspxMsgDomainNotEnabledForSSO").Replace("%1", domain).Replace("%2", GetCallingIpAddress());
                        WriteAuditRecord(null, AuditResultCode.PartnerUserLoginFailedInvalidDomain.Code, AuditSeverity.Critical, AuditAction.IdentityProviderLogin.Id, msg);
                        ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, msg, Color.Red);
                    }

                    tbxDomain.Text = domain;
                    tbxDomain.Enabled = false;
                }
                catch (Exception ex)
                {
                    String errorMessage = ex.ToString();
                    errorMessage = AppendIpAddress(errorMessage);

                    WriteAuditRecord(null, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Critical, AuditAction.IdentityProviderLogin.Id, errorMessage);
                    return false;
                }
            }
            catch (Exception ex)
            {
                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, ex.Message, Color.Red);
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
        /// Checks the fields in a fixed order and stops at the first blank one, focusing it. In the
        /// two-factor step only the OTP box is checked.
        /// </summary>
        private bool ValidateInputFields()
        {
            if (_state == LoginState.ValidateLocally)
            {
                if (tbxDomain.Text.IsNullOrEmpty())
                {
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleIdentityProvider_aspxMsgDomainBlank"), Color.Red);
                    SetFocus(tbxDomain);
                    return false;
                }

                if (tbxUser_Name.Text.IsNullOrEmpty())
                {
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleIdentityProvider_aspxMsgUsernameBlank"), Color.Red);
                    SetFocus(tbxUser_Name);
                    return false;
                }

                if (tbxPassword.Text.IsNullOrEmpty())
                {
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleIdentityProvider_aspxMsgPasswordBlank"), Color.Red);
                    SetFocus(tbxPassword);
                    return false;
                }
            }
            else
            {
                if (tbxOTPPassword.Text.IsNullOrEmpty())
                {
                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleIdentityProvider_aspxMsgOTPBlank"), Color.Red);
                    SetFocus(tbxOTPPassword);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Page_Load passes the page as sender. A non-control sender, a missing token, an unknown
        /// token, a FidoServer token or any error gives false, and the normal form follows.
        /// </summary>
        private bool ValidateSessionToken(object sender)
        {
            SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  ValidateSessionToken() - Entry");

            Control ctrl = sender as Control;
            if (ctrl == null)
            {
                SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  ValidateSessionToken() - control == null");
                return false;
            }

            // If the user has logged in with the 1st factor, the session will be stored in session states, and no session token will be passed in URL.
            // If the user has not logged in, it is first time request, and session token needs to be checked
            string sessionToken = ctrl.Page.Request.QueryString["sessionToken"];
            if (!sessionToken.IsNullOrEmpty())
            {
                SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  ValidateSessionToken() - Session Token NOT null");
                Connection conn = new Connection();

                try
                {
                    if (conn.Connect() == true)
                    {
                        conn.OpenConnection();
                        InterfacePartnerUserSsoActivation ssoActivation = new InterfacePartnerUserSsoActivation();

                        TablePartnerUserSSOActivation tActivation = ssoActivation.FindAccountByMobileSessionToken(conn, sessionToken);
                        // A FIDO server token is handed out before the second factor, so it signs no one in
                        if (tActivation != null && tActivation.SessionTokenType != (short)SecureSSOSessionTokenTypeEnum.FidoServer)
                        {
                            InterfacePartnerUser partnerUser = new InterfacePartnerUser();
                            TablePartnerUser tPartnerUser = partnerUser.Get(tActivation.PartnerUserId);
                            SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx:  ValidateSessionToken() - Session Token for username " + tPartnerUser.LoginName);

                            // A valid token stands in for both factors: the session is created
                            // already OTP-validated for the token's user, with no password or code
                            // check on this page.
                            spSession ospSession = new spSession {PartnerId = tPartnerUser.PartnerId, OtpValidated = false, IpAddress = SyleLioIpAddressUtility.GetIPAddress(Context).ToString(), CurrentUser = tPartnerUser};
                            ospSession.OtpValidated = true;
                            Session[spSession.SESSION_CONST] = ospSession;
                            // The activation row is renewed once the token has been used to sign
                            // in.
                            ssoActivation.RenewSecureSsoSession(conn, tActivation, -1);

                            if (Session["SAMLRequest"] != null)
                            {
                                SsoUtil.WriteDiagnosticTrace(string.Format("SSOLogin.aspx:  ValidateSessionToken() - POST - {0}", Session["ReturnURL"]));
                                PostToSSoService();
                            }
                            else
                            {
                                if (Session["ReturnURL"] == null)
                                {
                                    Session["ReturnURL"] = "~/default.aspx";
                                }

                                SsoUtil.WriteDiagnosticTrace(string.Format("SSOLogin.aspx:  ValidateSessionToken() - Redirect - {0}", Session["ReturnURL"]));
                                string returnUrl = ssoWebUtil.GetSafeLocalReturnUrl(Session["ReturnURL"] as string, "~/default.aspx");
                                Response.Redirect(returnUrl, false);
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
        /// Credential checks go through this wrapper, which hands them straight to the
        /// directory-specific validator below.
        /// </summary>
        private TablePartnerUser ValidateSyleLioUser(Connection conn, string username, string pw)
        {
            return ValidateSyleLioUserDatabase(conn, username, pw);
        }

        /// <summary>
        /// Looks the user up under _partnerId, so ValidateDomain must have run first. It then
        /// checks the password against the configured directory: the local store for SyleLioId,
        /// LDAP or Active Directory. Any failure is audited and returns null.
        /// </summary>
        private TablePartnerUser ValidateSyleLioUserDatabase(Connection conn, string username, string pw)
        {
            string errorMsg = string.Empty;

            string adDomain = SyleLioConfiguration.GetAppSetting("System.DirectoryEndpoint");
            string ADsUserName = username;

            InterfacePartnerUser oPu = new InterfacePartnerUser();

            SsoUtil.DirectoryType directoryType = SsoUtil.GetDirectoryType();
            SsoUtil.WriteDiagnosticTrace(string.Format("SSOLogin.aspx:  ValidateSyleLioUserDatabase() DirectoryType={0} DirectoryEndpoint={1}", directoryType, SyleLioConfiguration.GetAppSetting("System.DirectoryEndpoint")));

            if (directoryType == SsoUtil.DirectoryType.ActiveDirectory)
            {
                adDomain = SyleLioConfiguration.GetAppSetting("System.DirectoryEndpoint");

                string[] ss = username.Split('\\'); //domain\\username
                if (ss.Length > 1)
                {
                    adDomain = ss[0];
                    ADsUserName = ss[1];
                }
                else
                {
                    ss = username.Split('@'); // username@domain
                    if (ss.Length > 1)
                    {
                        adDomain = ss[1];
                        ADsUserName = ss[0];
                    }
                }
            }

            // The lookup uses the stripped name, so an Active Directory login finds the stored
            // user by the bare account name.
            TablePartnerUser oPartnerUser = oPu.FindPartnerUser(conn, _partnerId, ADsUserName, false);

            if (oPartnerUser != null)
            {
                if (directoryType == SsoUtil.DirectoryType.SyleLioId)
                {
                    if (oPu.LogonPartnerUser(conn, _partnerId, ADsUserName, pw, true, LoginUserTypeEnum.PortalAdmin, true, SyleLioIpAddressUtility.GetIPAddress(Context)) == null)
                    {
                        errorMsg = GetSystemMessage("PI_LOGIN_FAILED_INVALID_CREDS") + " Username=" + ADsUserName;
                    }
                }
                else
                {
                    try
                    {
                        switch (directoryType)
                        {
                            case SsoUtil.DirectoryType.Ldap:
                                string err = string.Empty;
                                int intErrorCode = 0;
                                bool result = SyleLioClassLib.Util.AuthenticateLdapUser(adDomain, ADsUserName, pw, ref err, ref intErrorCode);
                                if (!result)
                                {
                                    errorMsg = GetSystemMessage("frmTitleDefault_aspxMsgADLoginFailed");
                                    errorMsg += err;
                                    errorMsg += string.Format(" Ldap Error Code = {0}", intErrorCode);
                                    errorMsg += " Error = " + err;
                                }

                                break;
                            case SsoUtil.DirectoryType.ActiveDirectory:
                                if (string.IsNullOrWhiteSpace(adDomain))
                                {
                                    // Error has occured. Its default domain not configured
                                    errorMsg = "Login failed. You selected Active Directory authentication but you did not specify a default domain name. Set System.DefaultAdDomain value=\"your_domain\" in web.config.";
                                    ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, errorMsg, Color.Red);
                                }
                                else
                                {
                                    bool validProfile = DomainAuthentication.AuthenticateUser(adDomain, ADsUserName, pw, out err);
                                    if (!validProfile)
                                    {
                                        errorMsg = err;
                                        ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, errorMsg, Color.Red);
                                    }
                                }
                                break;
                            default:
                                // Error has occured in the selected directory type
                                errorMsg = $"Login failed. Invalid System.DirectoryType{directoryType}. Set System.DirectoryType to SyleLioId or ActiveDirectory or Ldap in web.config.";
                                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, errorMsg, Color.Red);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        string lastError = ex.Message;
                        ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, lastError, Color.Red);
                        WriteAuditRecord(null, AuditResultCode.PartnerUserLoginFailed.Code, AuditSeverity.Critical, AuditAction.IdentityProviderLogin.Id, lastError);
                        return null;
                    }
                }
            }
            else
            {
                errorMsg = GetSystemMessage("PI_LOGIN_FAILED_INVALID_CREDS") + " Username=" + username;
            }

            // A missing user or any collected error fails the login. The audit goes against the
            // partner id when no user was found, and against the user otherwise.
            if (oPartnerUser == null || !string.IsNullOrEmpty(errorMsg))
            {
                string lastErrorMsg = string.IsNullOrEmpty(errorMsg) ? oPu.GetLastError() : errorMsg;
                if (oPartnerUser == null)
                {
                    WriteAuditRecord(_partnerId, -1, AuditResultCode.PartnerUserLoginFailed.Code, AuditSeverity.Error, AuditAction.IdentityProviderLogin.Id, lastErrorMsg);
                }
                else
                {
                    WriteAuditRecord(oPartnerUser, AuditResultCode.PartnerUserLoginFailed.Code, AuditSeverity.Error, AuditAction.IdentityProviderLogin.Id, lastErrorMsg);
                }

                return null;
            }

            // user in sylelio_user table valid ... now check if disabled account
            if (oPartnerUser.DisabledDate != null)
            {
                string message = GetSystemMessage("frmTitleDefault_aspxMsgLoginFailedAcctDisabled");
                ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, message, Color.Red);

                message = AppendIpAddress(message);
                WriteAuditRecord(oPartnerUser, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Critical, AuditAction.IdentityProviderLogin.Id, message);
                return null;
            }

            // The password field is blanked on the returned object before it is placed in the
            // session.
            oPartnerUser.LoginPassword = string.Empty;

            WriteAuditRecord(oPartnerUser, AuditResultCode.Success.Code, AuditSeverity.Informational, AuditAction.IdentityProviderLogin.Id, "Username and password credentials have been validated.");
            return oPartnerUser;
        }

        /// <summary>
        /// Page method called from script with session access. Without an spSession it returns the
        /// JSON error shape; otherwise SendPushHelper cancels the pending push.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public static string CancelPushMethod()
        {
            if (System.Web.HttpContext.Current.Session[spSession.SESSION_CONST] == null)
            {
                return FormatAjaxResponse(AuditResultCode.NoPushTokenForUser.Code, "no session");
            }

            SendPushHelper helper = new SendPushHelper();
            var ospSession = (spSession)System.Web.HttpContext.Current.Session[spSession.SESSION_CONST];
            return helper.CancelPush(ospSession, System.Web.HttpContext.Current);

        }

        /// <summary>
        /// Polled by page script while a push is pending. SendPushHelper reports the status from
        /// the session's spSession.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public static string CheckPushStatusMethod()
        {
            if (System.Web.HttpContext.Current.Session[spSession.SESSION_CONST] == null)
            {
                return FormatAjaxResponse(AuditResultCode.NoPushTokenForUser.Code, "no session");
            }

            SendPushHelper helper = new SendPushHelper();
            var ospSession = (spSession)System.Web.HttpContext.Current.Session[spSession.SESSION_CONST];
            return helper.CheckPushStatusMethod(ospSession, System.Web.HttpContext.Current);
        }

        /// <summary>
        /// Returns the FidoServer token that EnterSecondFactor stored on the spSession, for the
        /// page's FIDO script.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public static string CreateFidoServerSessionToken()
        {
            var ospSession = (spSession)System.Web.HttpContext.Current.Session[spSession.SESSION_CONST];
            return ospSession.SessionToken;
        }

        /// <summary>
        /// Script entry for sending an OTP by delivery method; a missing session is reported with
        /// the NoPushTokenForUser code.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public static string SendOtpMethod(short deliveryMethod)
        {
            if (System.Web.HttpContext.Current.Session[spSession.SESSION_CONST] == null)
                return FormatAjaxResponse(AuditResultCode.NoPushTokenForUser.Code, "no session");

            SendPushHelper helper = new SendPushHelper();
            var ospSession = (spSession)System.Web.HttpContext.Current.Session[spSession.SESSION_CONST];
            return helper.SendOtpMethod(deliveryMethod, ospSession, System.Web.HttpContext.Current);
        }

        /// <summary>
        /// Script entry for sending a push; unlike the other page methods, a missing session is
        /// reported with the PartnerLoginFailed code.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public static string SendPushMethod(short deliveryMethod)
        {
            if (System.Web.HttpContext.Current.Session[spSession.SESSION_CONST] == null)
                return FormatAjaxResponse(AuditResultCode.PartnerLoginFailed.Code, "no session");

            SendPushHelper helper = new SendPushHelper();
            var ospSession = (spSession)System.Web.HttpContext.Current.Session[spSession.SESSION_CONST];
            return helper.SendPushMethod(deliveryMethod, ospSession, System.Web.HttpContext.Current);
        }
    }
}
