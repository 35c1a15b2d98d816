/*
 * Code-behind for the portal login page. It runs a first factor (an internal password, an LDAP
 * bind or a Windows/AD check), then a second factor (a typed OTP, a push, or a FIDO key), and it
 * also accepts a one-time mobile session token that logs the user in directly. Page_Load restores
 * per-request state from Session on postbacks. ValidateDomain resolves the partner and sets
 * _partnerId, and btnLogin_Click then takes one of three paths: wait for a pending push, check an
 * OTP on the second pass, or run the first factor. Session keys such as SESSION_CONST, "2famode",
 * "PartnerId", "DomainName", "SmsPushQuestionInProgress" and "SmsPushAuthUserReqId" carry the
 * login stage between requests, and the static page methods read the same session to serve AJAX
 * push and OTP calls.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Threading;
using System.Globalization;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Sps;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;
using SyleLioClassLib.Utility;
using System.Web;
using System.Security.Cryptography;

namespace VelraVio
{
    public partial class _default : spCommonPage
    {
        #region Private Members

        /// <summary>
        /// Resolves the partner settings that feed the FIDO script. A cached value is returned
        /// first. During the second factor, once a user is in the session, the base page's
        /// PartnerSettings is returned and not cached. Otherwise the settings are loaded by
        /// _partnerId and cached. The result can be null, so callers must accept a null value.
        /// </summary>
        TablePartnerSettings LoginPartnerSettings {
            get
            {
                if (_loginPartnerSettings != null)
                    return _loginPartnerSettings;

                // if Login session, use partner id associated with login
                if (IsFirstFactor == false) {
                    if (m_ospSession?.CurrentUser != null) {
                        return PartnerSettings;
                    }
                }

                // _partnerId stays at -1 until ValidateDomain succeeds or a postback restores it
                // from Session["PartnerId"], so until then no settings are loaded and null is
                // returned.
                if (_partnerId > 0) {
                    _loginPartnerSettings = SyleLioConfiguration.GetPartnerSettings(_partnerId);
                }

                return _loginPartnerSettings;
            }
        }

        /// <summary>
        /// -1 means no partner has been resolved yet. ValidateDomain(TablePartner) sets this value,
        /// Page_Load restores it on postbacks, and Get2FaLoginMethods returns an empty list while
        /// it is -1.
        /// </summary>
        int _partnerId = -1;
        TablePartnerSettings _loginPartnerSettings;
        /// <summary>
        /// Re-read from configuration on every load. When false, btnLogin_Click never enters the
        /// blocking push-wait branch, even if push session values are present.
        /// </summary>
        bool _waitOnPush = true;
        /// <summary>
        /// Keeps the enum's default unless the configured LoginType is "EMAIL". In that case the
        /// typed name is looked up as an email and the stored LoginName is used for directory
        /// checks.
        /// </summary>
        LoginUserTypeEnum _loginType;
        /// <summary>
        /// Mirrors Session["SmsPushQuestionInProgress"] on postbacks. Together with
        /// Session["SmsPushAuthUserReqId"], it decides whether a click waits on a push and whether
        /// ValidateOtp swaps in the push request id.
        /// </summary>
        bool _smsPushQuestionInProgress = false;

        #endregion

        #region Web Form Designer Generated Code

        /// <summary>
        /// Page_Load
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Cache.SetCacheability(HttpCacheability.NoCache);
            Response.Cache.AppendCacheExtension("no-store, must-revalidate");
            Response.AppendHeader("Pragma", "no-cache");
            Response.AppendHeader("Expires", "0");

            // log in with a mobile session token when one is passed

            if (ValidateSessionToken(sender)) {
                // A valid token has already created the session and issued a redirect to
                // home.aspx, so the form setup below is skipped.
                return;
            }

            try 
            {
                // The culture comes from the browser's first preferred language.
                if (Request.UserLanguages != null && (Request.UserLanguages.Length > 0))
                {
                    try
                    {
                        // the first tag without its quality suffix (";q=0.8")
                        string language = Request.UserLanguages[0].Split(';')[0];
                        // CreateSpecificCulture turns a neutral tag such as "fr" into a specific
                        // culture so number and date formatting work. The UI culture takes the tag
                        // as given, for resource lookup.
                        Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(language);
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo(language);
                    }
                    catch (CultureNotFoundException)
                    {
                        // a wildcard or unknown tag leaves the culture as it is
                    }
                }

                // Read before any branch, because the postback path and btnLogin_Click both rely
                // on it.
                _waitOnPush = WaitOnPush();

                // Captions are filled from system messages on every request, postbacks included,
                // so they follow the culture chosen above.
                Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleLogin_aspx");
                lblCopy.Text = GetSystemMessage("frmCopyright");
                lblUser_Name.Text = GetSystemMessage("frmTitleLogin_aspxLabelUsername");
                lblPassword.Text = GetSystemMessage("frmTitleLogin_aspxLabelPassword");
                lblDomain.Text = GetSystemMessage("frmTitleLogin_aspxLabelDomain");

                lblOTP.Text = GetSystemMessage("frmTitleEnterOTP_aspxLabelOTP");
                lblAuthOptions.Text = GetSystemMessage("frmTitleEnterOTP_aspxLabelOtherOptions");
                hplTerms.Text = GetSystemMessage("frmTitleEnterOTP_aspxLabelTermsOfUse");
                btTapAuthPush.ToolTip = GetSystemMessage("frmTitleEnterOTP_aspxLabelPushAuth");
                btSMSPush.ToolTip = GetSystemMessage("frmTitleEnterOTP_aspxLabelSendSMSPush");
                btnEMailOTP.ToolTip = GetSystemMessage("frmTitleEnterOTP_aspxLabelSendEmail");
                btVoicePush.ToolTip = GetSystemMessage("frmTitleEnterOTP_aspxLabelVoicePush");
                btnSendVoiceOTP.ToolTip = GetSystemMessage("frmTitleEnterOTP_aspxLabelSendVoiceOTP");
                btnSendSMSOTP.ToolTip = GetSystemMessage("frmTitleEnterOTP_aspxLabelSendSMS");

                btnCancelPush.Value = GetSystemMessage("frmTitleEnterOTP_aspxButtonCancelPush");
                btnVerifyOtp.Text = GetSystemMessage("frmTitleEnterOTP_aspxButtonValidateOTP");

                // Hidden until CheckSessionState switches the page into the second-factor layout.
                btnCancel2FA.Visible = false;
                btnCancel2FA.Text = GetSystemMessage("GEN_ButtonCancel");

                // Placeholder texts are fixed English strings and do not come from system
                // messages.
                tbxDomain_Name.Attributes.Add("placeholder", "Enter domain");
                tbxOTP.Attributes.Add("placeholder", "Enter OTP");
                tbxPassword.Attributes.Add("placeholder", "Enter password");
                tbxUser_Name.Attributes.Add("placeholder", "Enter username");

                bool hostedInstall = false;
                // A null license only shows an error, and the load continues with hostedInstall
                // false. A non-empty LastError returns at once, before either the first-load or
                // the postback branch runs.
                MfaServerLicense licenseInfo = WebUtil.GetLicenseFile();
                if (licenseInfo != null)
                {
                    if (!licenseInfo.LastError.IsNullOrEmpty())
                    {
                        DisplayLocalFormErrorMsg(licenseInfo.LastError, Color.Red);
                        return;
                    }
                    else
                    {
                        string versionWarningMessage = "";
                        if (licenseInfo.LicenseVersion == 1)
                        {
                            versionWarningMessage = "Legacy license format version 1 detected. ";
                        }

                        // Example: an expiration 10.2 days away gives Math.Ceiling = 11 in the
                        // message. A license that has already expired (a negative value) or is
                        // more than 30 days out adds no expiry text.
                        var daysToExpiration = (licenseInfo.ExpirationDate - System.DateTime.Now).TotalDays;

                        if (daysToExpiration <= 30 && daysToExpiration > 0)
                        {
                            versionWarningMessage += string.Format("License will expire in {0} days on {1:yyyy-MM-dd}.", Math.Ceiling(daysToExpiration), licenseInfo.ExpirationDate);
                        }

                        if(!string.IsNullOrEmpty(versionWarningMessage))
                        {
                            versionWarningMessage += "Contact support to resolve these license issues.";
                            // Stored only for other pages to show; this page never reads the key
                            // back.
                            Session["LicenseVersionMessageWarning"] = versionWarningMessage;
                        }
                    }

                    hostedInstall = licenseInfo.HostedInstall;
                }
                else
                {
                    DisplayLocalFormErrorMsg("License file cannot be read. Using installation defaults.", Color.Red);
                }

                if (IsPostBack == false)
                {
                    // Clearing the stage on a fresh GET makes IsFirstFactor true, so the page
                    // always starts at the password step.
                    Session["2famode"] = null;

                    btnLogin.Text = GetSystemMessage("GEN_ButtonLogin");
                    // At the first factor the FIDO button and checkbox use the passkey
                    // (passwordless) texts. CheckSessionState later replaces them with the
                    // security-key texts for the second factor.
                    btnUseFidoToken.Value = GetSystemMessage("frmTitleEnterOTP_aspxButtonUseFidoPasskeyToken");
                    btnUseFidoToken.Visible = true;
                    chkAlwaysUseFidoSecurityKey.Text = GetSystemMessage("frmTitleLogin_aspxAlwaysUsePasskeyKey");
                    chkAlwaysUseFidoSecurityKey.Visible = true;
                    
                    Session["SmsPushQuestionInProgress"] = null;

                    // The "u" query value prefills the username, but a name left behind by the
                    // forgot-password page overrides it just below.
                    if (!Request.QueryString["u"].IsNullOrEmpty())
                        tbxUser_Name.Text = Request.QueryString["u"];

                    // Values parked by hplForgotPassword_Click are read once and then cleared, so
                    // they only prefill the first page after that redirect.
                    if (Session["forgotpassword.aspx_UserName"] != null)
                    {
                        tbxUser_Name.Text = (string)Session["forgotpassword.aspx_UserName"];
                        Session["forgotpassword.aspx_UserName"] = null;
                    }

                    // In a hosted install the user must name a domain, either from the "d" query
                    // value or from the forgot-password hand-off. SetFocus runs before the session
                    // value is applied, so it decides focus from the query value alone.
                    if (hostedInstall == true)
                    {
                        if (!Request.QueryString["d"].IsNullOrEmpty())
                            tbxDomain_Name.Text = Request.QueryString["d"].Trim();

                        SetFocus();

                        if (Session["forgotpassword.aspx_DomainName"] != null)
                        {
                            tbxDomain_Name.Text = (string)Session["forgotpassword.aspx_DomainName"];
                            Session["forgotpassword.aspx_DomainName"] = null;
                        }
                    }
                    else
                    {
                        // In a non-hosted install the text is ignored and the default domain is
                        // looked up. On success the canonical domain name is filled in, _partnerId
                        // is set and the field is locked.
                        if (ValidateDomain(String.Empty, false))
                            tbxDomain_Name.Enabled = false;

                        SetFocus();

                        // Only the Windows directory type goes on to prefill the caller's
                        // identity. GetDirectoryType returns -1 on failure, which also exits here.
                        if (GetDirectoryType() != (int)LoginTypeEnum.WIDOWS)
                            return;

                        string userIdentity = DomainAuthentication.GetWidowsUserIdentity(this);
                        if (userIdentity.IsNullOrEmpty() == false)
                        {
                            tbxUser_Name.Text = userIdentity;
                        }
                        // Called again because the username may now be filled, which moves the
                        // focus on to the password box.
                        SetFocus();
                    }
                }
                else
                {
                    // Resets label colours on each postback. The error paths in the click handlers
                    // turn the relevant labels red again.
                    lblDomain.ForeColor = Color.Black;
                    lblPassword.ForeColor = Color.Black;
                    lblUser_Name.ForeColor = Color.Black;

                    // Restores the session object that the second pass and the push handling in
                    // btnLogin_Click act on.
                    m_ospSession = (spSession)Session[spSession.SESSION_CONST];

                    if (Session["SmsPushQuestionInProgress"] != null)
                        _smsPushQuestionInProgress = (bool)Session["SmsPushQuestionInProgress"];

                    // A missing value unboxes to a null int?, so the partner falls back to -1.
                    _partnerId = (int?)Session["PartnerId"] ?? -1;
                }
            } 
            catch (Exception ex)
            {               
                // Any failure during setup becomes a red message. Because the message box keeps
                // only the first message per request, a later message in the same request will not
                // be shown.
                DisplayLocalFormErrorMsg("Something went horribly wrong. " + ex.Message, Color.Red);
            }

        }

        /// <summary>
        /// PreRender runs after the click handlers, so the script and checkbox reflect the stage
        /// that the current click left in Session["2famode"].
        /// </summary>
        protected void Page_PreRender(object sender, EventArgs e)
        {
            ShowFidoScriptBlock();

            // Passwordless and second-factor preferences use separate cookies, so each stage keeps
            // its own "always use" choice.
            var key = IsFirstFactor ? "AlwaysUseFidoPasswordless" : "AlwaysUseFidoSecondFactor";
            // Checked only when the cookie exists and holds exactly "true"; any other value,
            // including "True", leaves it unchecked.
            chkAlwaysUseFidoSecurityKey.Checked =  Request.Cookies[key] != null  && Request.Cookies[key].Value == "true";
        }

        /// <summary>
        /// Persists the "always use" choice for the current stage. The request cookie is updated
        /// too, so Page_PreRender in this same request reads the new value.
        /// </summary>
        protected void chkAlwaysUseFidoSecurityKey_CheckedChanged(object sender, EventArgs e)
        {
            var key = IsFirstFactor ? "AlwaysUseFidoPasswordless" : "AlwaysUseFidoSecondFactor";

            if(chkAlwaysUseFidoSecurityKey.Checked == true)
            {
                if (Request.Cookies[key] != null)
                    Request.Cookies[key].Value = "true";

                // The Response.Cookies indexer adds a cookie when none exists. No Expires is set,
                // so it is a browser-session cookie.
                var authCookie = Response.Cookies[key];
                if (authCookie != null)
                {
                    authCookie.Value = "true";
                }

            }
            else
            {
                if (Request.Cookies[key] != null)
                    Request.Cookies[key].Value = "false";

                if (Response.Cookies[key] != null)
                {
                    Response.Cookies[key].Value = "false";
                    // Setting a past expiry makes the browser delete the cookie once it stores the
                    // "false" value.
                    Response.Cookies[key].Expires = DateTime.Now.AddDays(-1d);
                }
            }
        }

        // ********************************************
        private bool ValidateSessionToken(object sender)
        {
            // Returns true only when the token matched, the user and license passed, a session was
            // stored and a redirect was issued. Every other case returns false and lets Page_Load
            // build the normal form.
            Control controlObj = sender as Control;
            if (controlObj == null)
                return false;

            var sessionToken = controlObj.Page.Request.QueryString["sessionToken"];

            if(string.IsNullOrEmpty(sessionToken) == false) {

                Connection conn1 = new Connection();
                try
                {
                    if(conn1.Connect() == true) {
                        conn1.OpenConnection();

                        // find partner/user
                        var dbObject = new InterfacePartnerUserSsoActivation();
                        // The token is single use. It is deleted as soon as it is found, before
                        // the role, license and domain checks, so a rejected attempt still
                        // consumes it.
                        var ssoAcct = dbObject.FindAccountByMobileSessionToken(conn1, sessionToken);

                        if(ssoAcct != null) {
                            // delete it
                            ssoAcct.DeleteBySessionToken(conn1, sessionToken);

                            // create session
                            spSession ospSession = new spSession();
                            // The user is resolved from the partner id and SSO name that were
                            // recorded with the token.
                            ospSession.CurrentUser = new InterfacePartnerUser().FindPartnerUser(conn1, ssoAcct.PartnerId, ssoAcct.SSOName);

                            // Only admin roles may enter this portal; a regular user is refused
                            // and audited.
                            if (ospSession.CurrentUser.GetAdminRole() == AdminRoleEnum.REGULAR)
                            {
                                // not superadmin or partner

                                var message = GetSystemMessage("PI_LOGIN_FAILED_NOT_AUTHORIZED");
                                DisplayLocalFormErrorMsg(message, Color.Red);
                                WriteAuditRecord(AuditAction.AdminLogin, AuditResultCode.PartnerLoginFailed, AuditSeverity.Warning, message,
                                    ospSession.CurrentUser);

                                // set focus
                                form1.DefaultFocus = "tbxUser_Name";

                                return false;
                            }

                            // check license
                            MfaServerLicense licenseInfo = WebUtil.GetLicenseFile();

                            if (!licenseInfo.LastError.IsNullOrEmpty())
                            {
                                DisplayLocalFormErrorMsg(licenseInfo.LastError, Color.Red);
                                return false;
                            }

                            // Marks the license as invalid in the session when this server's host
                            // name is not licensed. The message is shown by
                            // CheckLicenseFileHostName.
                            if (CheckLicenseFileHostName(licenseInfo) == false)
                            {
                                Session["LicenseFileValid"] = false;
                                return false;
                            }

                            var partner = new InterfacePartner().GetPartner(conn1, ospSession.CurrentUser.PartnerId);
                            if (partner == null)
                            {
                                var message = GetSystemMessage("frmTitleDefaultDomain_aspxMsgInvalidDomain");

                                DisplayLocalFormErrorMsg(message, Color.Red);

                                Session["PartnerId"] = -1;
                                Session["DomainName"] = string.Empty;

                                return false;
                            }

                            // The partner overload checks the client IP against the partner's
                            // allowed list, and also stores PartnerId and DomainName for the
                            // session.
                            if (ValidateDomain(partner,licenseInfo.HostedInstall) == false)
                            {
                                form1.DefaultFocus = "tbxDomain_Name";
                                lblDomain.ForeColor = Color.Red;
                                return false;
                            }

                            ospSession.Initialize(conn1);

                            // A superadmin is not bound to one partner and gets -1; every other
                            // user keeps the partner id from their record.
                            ospSession.PartnerId = ospSession.CurrentUser.IsUserSuperAdmin() == true ? -1 : ospSession.CurrentUser.PartnerId;
                            ospSession.DomainName = partner.DomainName;
                            ospSession.HostedInstall = licenseInfo.HostedInstall;
                            // The token path marks the second factor as done, so the user goes
                            // straight to home.aspx with no OTP stage.
                            ospSession.OtpValidated = true;
                            ospSession.IpAddress = SyleLioIpAddressUtility.GetIPAddress(Context).ToString();

                            Session[spSession.SESSION_CONST] = ospSession;

                            WriteAuditRecord(AuditAction.AdminFidoPasswordlessLogin, AuditResultCode.Success, AuditSeverity.Informational,
                                                GetSystemMessage("frmTitleDefault_aspxMsgLoginOK"), ospSession.CurrentUser);

                            // With false the response is not ended, which is why returning true is
                            // what makes Page_Load skip the rest of its work.
                            Response.Redirect("home.aspx", false);

                            return true;
                        }

                    }
                }
                finally
                {
                    // Runs even when Connect failed or a check returned early.
                    conn1.CloseConnection();
                }

            }
            return false;
        }

        // ********************************************
        private void SetFocus()
        {
            // Focus goes to the first empty field in the order domain, username, password. The
            // domain field only counts while it is visible and editable.
            if (tbxDomain_Name.Visible == true && tbxDomain_Name.Enabled == true && tbxDomain_Name.Text.IsNullOrEmpty())
            {
                tbxDomain_Name.Focus();
                return;
            }

            if (tbxUser_Name.Text.IsNullOrEmpty())
            {
                tbxUser_Name.Focus();
                return;
            }

            tbxPassword.Focus();
        }


        /// <summary>
        /// btnCancel2FA_Click
        /// </summary>
        protected void btnCancel2FA_Click(object sender, EventArgs e)
        {
            // False lets the page finish its lifecycle instead of throwing a thread abort; the
            // return is then the handler's last step.
            Response.Redirect("logoff.aspx", false);
            return;
        }

        /// <summary>
        /// btnLogin_Click
        /// </summary>
        protected void btnLogin_Click(object sender, EventArgs e)
        {
            // One button serves three passes: a pending push wait, a second-pass OTP check, or a
            // first-factor login. ospSession is created first so the audit calls in the catch
            // block can read CurrentUser.
            spSession ospSession = new spSession();
            Connection conn1 = new Connection();
            try
            {
                if (conn1.Connect() == true)
                {
                    conn1.OpenConnection();

                    // test if push is in progress
                    if (_waitOnPush == true && _smsPushQuestionInProgress == true && Session["SmsPushAuthUserReqId"] != null)
                    {
                        ProcessPost(conn1, (string)Session["SmsPushAuthUserReqId"]);

                        // teardown push mode
                        Session["SmsPushAuthUserReqId"] = null;
                        // Push state is cleared whatever the result, so the next click follows the
                        // normal paths.
                        Session["SmsPushQuestionInProgress"] = null;

                        _smsPushQuestionInProgress = false;

                        return;
                    }

                    // check license
                    MfaServerLicense licenseInfo = WebUtil.GetLicenseFile();
                    // The license is checked again on every click, independent of the check in
                    // Page_Load.
                    if (!licenseInfo.LastError.IsNullOrEmpty())
                    {
                        DisplayLocalFormErrorMsg(licenseInfo.LastError, Color.Red);
                        return;
                    }

                    if (CheckLicenseFileHostName(licenseInfo) == false)
                    {
                        Session["LicenseFileValid"] = false;
                        return;
                    }

                    // Sets _partnerId, which the settings lookup and user lookups below depend on.
                    // A failure shows its own message.
                    if (ValidateDomain(tbxDomain_Name.Text, licenseInfo.HostedInstall) == false)
                    {
                        form1.DefaultFocus = "tbxDomain_Name";
                        lblDomain.ForeColor = Color.Red;
                        return;
                    }

                    // login type
                    bool ignoreLoginTwoFactor = AllowSingleFactorAuthentication();

                    string loginType = SyleLioConfiguration.LoginType; // allow 2FA login using either UPN or Email
                    if (loginType.IsNullOrEmpty() == false)
                    {
                        if (loginType.Equals("EMAIL", StringComparison.OrdinalIgnoreCase))
                            _loginType = LoginUserTypeEnum.EMAIL;
                    }

                    #region" 2FA step 2"

                    // test second pass for OTP validation
                    if (Session["2famode"] != null && tbxOTP.Visible == true)
                    {
                        Session["2famode"] = "2";

                        if (m_ospSession != null && m_ospSession.CurrentUser != null)
                        {
                            ValidateOtp(conn1);
                            // Rebuilds the second-factor layout after a failed code. On success
                            // ValidateOtp has cleared 2famode, so this shows the first-factor
                            // layout while the redirect is pending.
                            CheckSessionState(m_ospSession, false);
                            return;
                        }
                    }

                    #endregion

                    // Clearing the stage here means any failure below leaves IsFirstFactor true.
                    Session["2famode"] = null;

                    // A partner without its own settings row uses the default settings.
                    TablePartnerSettings partnerSettings = new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(conn1, _partnerId) ?? new InterfacePartnerSettings().GetDefaultSettings();

                    // A missing LDAP endpoint is only audited; the login attempt continues.
                    if (partnerSettings.DirectoryAuthEndPoint.IsNullOrEmpty() && partnerSettings.DirectoryAuthType == (int)LoginTypeEnum.USE_LDAP_AUTHENTICATION)
                        WriteAuditRecord(AuditAction.AdminLogin, AuditResultCode.PartnerLoginFailed, AuditSeverity.Warning, GetSystemMessage("frmTitleDefault_aspxMsgDirectoryAuthEndPointNotSet"), ospSession.CurrentUser);

                    ospSession.DirAuthType = (short)partnerSettings.DirectoryAuthType;

                    // The client IP data is passed to the internal logon so the lookup can take
                    // the caller's address into account.
                    var ip = GetIpAddressData();

                    // directory authentication
                    InterfacePartnerUser dbObject = new InterfacePartnerUser();
                    // Internal logon checks the password in the database. The fourth argument
                    // tells it whether a second factor will be required.
                    if (partnerSettings.DirectoryAuthType == (int)LoginTypeEnum.USE_INTERNAL_AUTHENTICATION)
                    {                        
                        ospSession.CurrentUser = dbObject.LogonPartnerUser(conn1, _partnerId, tbxUser_Name.Text, tbxPassword.Text.Trim(), (ignoreLoginTwoFactor == false), _loginType, false, ip);
                    }
                    else
                    {
                        string UserIdentity = string.Empty;

                        // In email mode the typed text is matched as an email, and the stored
                        // LoginName becomes the identity for the directory check.
                        if (_loginType == LoginUserTypeEnum.EMAIL)
                        {
                            ospSession.CurrentUser = dbObject.FindPartnerUser(conn1, _partnerId, tbxUser_Name.Text);
                            if(ospSession.CurrentUser != null) {
                                UserIdentity = ospSession.CurrentUser.LoginName;
                            }
                        }
                        else 
                        {
                            UserIdentity = tbxUser_Name.Text; 
                            // For target-domain authentication the typed name is split, and only
                            // the user part is used to find the local record.
                            if (partnerSettings.DirectoryAuthType == (int)LoginTypeEnum.TARGET_DOMAIN_AUTHENTICATION)
                            {
                                Util.SplitDomain(tbxUser_Name.Text, out _, out string username);

                                UserIdentity = username;
                            }

                            ospSession.CurrentUser = dbObject.FindPartnerUser(conn1, _partnerId, UserIdentity);
                        }
                                     

                        // authenticate the domain/ldap user before granting access
                        if (ospSession.CurrentUser != null)
                        {
                            try
                            {
                                #region" Check user credential "

                                if (ospSession.CurrentUser.GetAdminRole() == AdminRoleEnum.REGULAR)
                                {
                                    // not superadmin or partner

                                    var message = GetSystemMessage("PI_LOGIN_FAILED_NOT_AUTHORIZED");
                                    DisplayLocalFormErrorMsg(message, Color.Red);
                                    WriteAuditRecord(AuditAction.AdminLogin, AuditResultCode.PartnerLoginFailed, AuditSeverity.Warning, message,
                                        ospSession.CurrentUser);

                                    // set focus
                                    form1.DefaultFocus = "tbxUser_Name";

                                    return;
                                }

                                if (partnerSettings.DirectoryAuthType == (int)LoginTypeEnum.USE_LDAP_AUTHENTICATION)
                                {
                                    var ldapServerEndpoint = partnerSettings.DirectoryAuthEndPoint.ToString();
                                    // "ldap://myserver:389/DC=corporate,DC=mydomain,DC=com?DisplayName,sAMAccountName,DistinguishedName?sub" ...

                                    string ldapErrorMessage = string.Empty;
                                    int ldapErrorCode = 0;
                                    // The password is trimmed before the bind, the same as on the
                                    // internal path.
                                    if (Util.AuthenticateLdapUser(ldapServerEndpoint, UserIdentity, 
                                            tbxPassword.Text.Trim(), ref ldapErrorMessage, ref ldapErrorCode) == false)
                                    {
                                        var message = GetSystemMessage("frmTitleDefault_aspxMsgADLoginFailed");

                                        DisplayLocalFormErrorMsg(message, Color.Red);

                                        // The user sees only the generic message, while the audit
                                        // entry adds the endpoint, the LDAP error code and the
                                        // error text.
                                        message += string.Format("{0} Ldap Error Code = {1} Error = {2}", 
                                            ldapServerEndpoint, ldapErrorCode, ldapErrorMessage);

                                        WriteAuditRecord(AuditAction.AdminLogin, AuditResultCode.PartnerLoginFailed, AuditSeverity.Warning,
                                            message, ospSession.CurrentUser);

                                        return;
                                    }
                                }
                                else
                                {
                                    // ads auth (windows or container domain)

                                    Util.SplitDomain(tbxUser_Name.Text, out string userDomain, out string username);
                                    // When the typed name carries no domain, the partner's
                                    // endpoint is used, or the literal "." when no endpoint is
                                    // set.
                                    if (userDomain.IsNullOrEmpty())
                                    {
                                        userDomain = partnerSettings.DirectoryAuthEndPoint.IsNullOrEmpty() ? "." : partnerSettings.DirectoryAuthEndPoint.ToString();
                                    }

                                    // Unlike the LDAP and internal paths, this check uses the
                                    // password as typed, without Trim.
                                    if (DomainAuthentication.AuthenticateUser(userDomain, username, tbxPassword.Text, out string messageAD) == false)
                                    {
                                        // an error has occurred
                                        var message = GetSystemMessage("frmTitleDefault_aspxMsgADLoginFailed") + messageAD;

                                        DisplayLocalFormErrorMsg(message, Color.Red);

                                        WriteAuditRecord(AuditAction.AdminLogin, AuditResultCode.PartnerLoginFailed, AuditSeverity.Warning,
                                            message, ospSession.CurrentUser);

                                        return;
                                    }
                                }
                        

                                #endregion
                            }
                            catch(Exception ex1) {
                                DisplayLocalFormErrorMsg("Exception = " + ex1.Message, Color.Red);
                                return;
                            }
                        }
                    }

                    // The last error decides which labels turn red. For example, the no-password
                    // message marks only the password label, the no-username or not-authorized
                    // messages mark only the username, and any other text marks both.
                    if (ospSession.CurrentUser == null)
                    {
                        var message = dbObject.GetLastError();
                        DisplayLocalFormErrorMsg(message, Color.Red);

                        if (GetSystemMessage("PI_LOGIN_FAILED_NO_PASSWORD").Equals(message))
                            lblPassword.ForeColor = Color.Red;
                        else if (GetSystemMessage("PI_LOGIN_FAILED_NO_USERNAME").Equals(message) || GetSystemMessage("PI_LOGIN_FAILED_NOT_AUTHORIZED").Equals(message))
                            lblUser_Name.ForeColor = Color.Red;
                        else
                        {
                            lblUser_Name.ForeColor = Color.Red;
                            lblPassword.ForeColor = Color.Red;
                        }

                        WriteAuditRecord(AuditAction.AdminLogin, AuditResultCode.PartnerLoginFailed, AuditSeverity.Informational,
                            message, ospSession.CurrentUser);

                        // remove session 
                        ospSession = null;

                        SetFocus();
                    }
                    else
                    {
                        // A set DisabledDate blocks login even though the credentials matched, and
                        // is audited as an Error.
                        if (ospSession.CurrentUser.DisabledDate.HasValue == true)
                        {
                            var message = GetSystemMessage("frmTitleDefault_aspxMsgLoginFailedAcctDisabled");

                            DisplayLocalFormErrorMsg(message, Color.Red);

                            WriteAuditRecord(AuditAction.AdminLogin, AuditResultCode.PartnerLoginFailed, AuditSeverity.Error,
                                message, ospSession.CurrentUser);

                            // remove session 
                            ospSession = null;

                            return;
                        }

                        // Initialize runs only after the user is confirmed, using the still-open
                        // connection.
                        ospSession.Initialize(conn1);

                        ospSession.PartnerId = ospSession.CurrentUser.IsUserSuperAdmin() == true ? -1 : ospSession.CurrentUser.PartnerId;
                        // The textbox now holds the canonical DomainName, because ValidateDomain
                        // wrote it back.
                        ospSession.DomainName = tbxDomain_Name.Text;

                        ospSession.HostedInstall = licenseInfo.HostedInstall;

                        hplForgotPassword.Visible = false;

                        tbxOTP.Focus(); 

                        // OtpValidated is set only when single-factor login is allowed; otherwise
                        // it waits for the second pass.
                        if (ignoreLoginTwoFactor == true)
                        {
                            ospSession.OtpValidated = true;
                        }
                        
                        ospSession.IpAddress = SyleLioIpAddressUtility.GetIPAddress(Context).ToString();

                        // Stored before the password-expiry check so that changepassword.aspx
                        // finds the session with PasswordChangeRequired set.
                        Session[spSession.SESSION_CONST] = ospSession;

                        // Closed early because the remaining steps need no database work; the
                        // finally block closes it again.
                        conn1.CloseConnection();

                        // Check for password expiration
                        if (partnerSettings.PasswordExpirationDays != null)
                        {
                            if (!ospSession.CurrentUser.PasswordExpirationDate.HasValue)
                            {
                                ospSession.PasswordChangeRequired = true;
                                Response.Redirect("changepassword.aspx", false);
                                return;
                            }
                            else if (DateTime.Compare(DateTime.Now, ospSession.CurrentUser.PasswordExpirationDate.Value) >= 0)
                            {
                                ospSession.PasswordChangeRequired = true;
                                Response.Redirect("changepassword.aspx", false);
                                return;
                            }
                        }
                        
                        // A single-factor login is audited twice: once as a configuration warning
                        // (filed under the user's partner in a hosted install) and once as a
                        // successful login.
                        if (ignoreLoginTwoFactor == true)
                        {
                            // single factor login

                            var message = GetSystemMessage("frmTitleDefault_aspxMsgLoginNoTwoFactorLoginAuth");
                            if (licenseInfo.HostedInstall == false)
                            {
                                WriteAuditRecord(AuditAction.ServerConfiguration, AuditResultCode.SystemTwoFactorNotSet, AuditSeverity.Warning,
                                    message, ospSession.CurrentUser);
                            }
                            else
                            {
                                // audit with the partner information of the user
                                WriteAuditRecord(ospSession.CurrentUser.PartnerId, ospSession.CurrentUser.Id, AuditResultCode.SystemTwoFactorNotSet, AuditSeverity.Warning,
                                    AuditAction.ServerConfiguration, message);
                            }

                            WriteAuditRecord(AuditAction.AdminLogin, AuditResultCode.Success, AuditSeverity.Informational,
                                    GetSystemMessage("frmTitleDefault_aspxMsgLoginOK"), ospSession.CurrentUser);

                            Response.Redirect("home.aspx", false);
                        }
                        else 
                        {
                            // 2FA

                            Session["2famode"] = "1";

                            DisplayLocalFormErrorMsg(GetSystemMessage("frmTitleDefault_aspxMsgCompleteLoginWithSecondFactor"), Color.White);
                            CheckSessionState(ospSession, true);
                        }
                    }
                }
                else
                {
                    // Connect failed. No user has been looked up yet, so the audit record carries
                    // a null user.
                    var message = conn1.GetLastError();
                    DisplayLocalFormErrorMsg(message, Color.Red);
                    WriteAuditRecord(AuditAction.AdminLogin, AuditResultCode.PartnerLoginFailed, AuditSeverity.Error,
                        message, ospSession.CurrentUser);

                    ospSession = null;
                }

            }
            catch (Exception e1)
            {
                var message = e1.Message;
                DisplayLocalFormErrorMsg(message, Color.Red);
                WriteAuditRecord(AuditAction.AdminLogin, AuditResultCode.PartnerLoginFailed, AuditSeverity.Error,
                    message, ospSession.CurrentUser);
            }
            finally
            {
                // Closes the connection on every path, including the early returns inside the try
                // block.
                conn1.CloseConnection();
            }

        }

        protected void chkRemember_CheckedChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// IgnoreLogin2FA wins whenever it is set. For example, "FALSE" returns false even if
        /// AllowPortalSingleFactorLogin is "TRUE", and any value other than "TRUE"
        /// (case-insensitive) also returns false. Only when IgnoreLogin2FA is empty does the second
        /// setting decide.
        /// </summary>
        protected bool AllowSingleFactorAuthentication()
        {
            string ignoreLogin2FA;

            // gets config setting
            ignoreLogin2FA = SyleLioConfiguration.IgnoreLogin2FA;
            if (ignoreLogin2FA.IsNullOrEmpty() == false)
            {
                return ignoreLogin2FA.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
            }

            ignoreLogin2FA = SyleLioConfiguration.AllowPortalSingleFactorLogin;             
            if (ignoreLogin2FA.IsNullOrEmpty() == false)
            {
                if (ignoreLogin2FA.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        protected void hplForgotPassword_Click(object sender, EventArgs e)
        {
            // check license
            MfaServerLicense licenseInfo = WebUtil.GetLicenseFile();
            if (!licenseInfo.LastError.IsNullOrEmpty())
            {
                DisplayLocalFormErrorMsg(licenseInfo.LastError, Color.Red);
                return;
            }

            // Password reset needs a known partner, so an empty domain is refused before any
            // lookup.
            if (tbxDomain_Name.Text.IsNullOrEmpty())
            {
                form1.DefaultFocus = "tbxDomain_Name";
                lblDomain.ForeColor = Color.Red;

                DisplayLocalFormErrorMsg(GetSystemMessage("frmTitleDefault_aspxMsgPasswordResetRequiresAccount"), Color.Red);

                return;
            }

            if (ValidateDomain(tbxDomain_Name.Text, licenseInfo.HostedInstall) == false)
            {
                form1.DefaultFocus = "tbxDomain_Name";
                lblDomain.ForeColor = Color.Red;
                return;
            }

            // Copies the session values that ValidateDomain just set, not the raw textbox text, so
            // the reset page receives the canonical domain and partner id.
            Session["forgotpassword.aspx_DomainName"] = Session["DomainName"];
            Session["forgotpassword.aspx_UserName"] = tbxUser_Name.Text;
            Session["forgotpassword.aspx_PartnerId"] = Session["PartnerId"];

            // Passing true ends the response at once; forgotpassword.aspx reads these keys and
            // hands the name back through the session.
            Response.Redirect("forgotpassword.aspx", true);
        }

        protected void hplTerms_Click(object sender, EventArgs e)
        {
            // This Redirect overload ends the response.
            Response.Redirect("siteterms.aspx");
            Response.End();
        }

        #endregion

        /// <summary>
        /// Page methods called from client script; EnableSession lets them read the login session.
        /// Without a session they return the SessionTokenInvalid JSON, and otherwise they pass the
        /// work to SendPushHelper.
        /// </summary>
        [System.Web.Services.WebMethod(EnableSession = true)]
        public static String CancelPushMethod()
        {
            if (HttpContext.Current.Session[spSession.SESSION_CONST] == null)
                return FormatAjaxResponse((int)AuditResultCode.SessionTokenInvalid.Code, "no session");

            spSession ospSession = (spSession)HttpContext.Current.Session[spSession.SESSION_CONST];
            SendPushHelper helper = new SendPushHelper();

            return helper.CancelPush(ospSession, HttpContext.Current);
        }

        [System.Web.Services.WebMethod(EnableSession = true)]
        public static String CheckPushStatusMethod()
        {
            // Polled by the client while a push is pending. The status JSON comes from
            // SendPushHelper.
            if (HttpContext.Current.Session[spSession.SESSION_CONST] == null)
                return FormatAjaxResponse((int)AuditResultCode.SessionTokenInvalid.Code, "no session");

            spSession ospSession = (spSession)HttpContext.Current.Session[spSession.SESSION_CONST];
            SendPushHelper helper = new SendPushHelper();

            return helper.CheckPushStatusMethod(ospSession, HttpContext.Current);
        }

        [System.Web.Services.WebMethod(EnableSession = true)]
        public static String SendOtpMethod(short deliveryMethod)
        {
            // deliveryMethod is passed through unchanged; SendPushHelper interprets it.
            if (HttpContext.Current.Session[spSession.SESSION_CONST] == null)
                return FormatAjaxResponse((int)AuditResultCode.SessionTokenInvalid.Code, "no session");

            spSession ospSession = (spSession)HttpContext.Current.Session[spSession.SESSION_CONST];
            SendPushHelper helper = new SendPushHelper();

            return helper.SendOtpMethod(deliveryMethod, ospSession, HttpContext.Current);
        }

        [System.Web.Services.WebMethod(EnableSession = true)]
        public static String SendPushMethod(short deliveryMethod)
        {
            // Same session check as the other page methods, then SendPushHelper starts the push
            // for the chosen method.
            if (HttpContext.Current.Session[spSession.SESSION_CONST] == null)
                return FormatAjaxResponse((int)AuditResultCode.SessionTokenInvalid.Code, "no session");

            spSession ospSession = (spSession)HttpContext.Current.Session[spSession.SESSION_CONST];
            SendPushHelper helper = new SendPushHelper();

            return helper.SendPushMethod(deliveryMethod, ospSession, HttpContext.Current);
        }

        [System.Web.Services.WebMethod(EnableSession = true)]
        public static string CreateFidoServerSessionToken()
        {
            // Issues a FIDO session token of type U2F_AUTHENTICATE for whatever session object is
            // stored, using the base page's CreateSessionToken.
            spSession ospSession = (spSession)HttpContext.Current.Session[spSession.SESSION_CONST];
            return CreateSessionToken(ospSession, SecureSSOSessionTokenTypeEnum.FIDO, (short)PageSignTokenType.U2F_AUTHENTICATE);
        }

        #region" Private Methods "

        /// <summary>
        /// CheckLicenseFileHostName
        /// </summary>
        /// <param name="licenseInfo"></param>
        /// <returns></returns>
        bool CheckLicenseFileHostName(MfaServerLicense licenseInfo)
        {
            // A license that bypasses the host check always passes. Otherwise the local host name
            // from DNS is tested against the license, and every failing case shows a message and
            // returns false.
            if (licenseInfo.BypassHostNameValidation)
                return true;

            string hostName = System.Net.Dns.GetHostName();

            if (licenseInfo.HasUserData)
            {
                // Check host name authorization (works for both v1 and v2)
                if (licenseInfo.IsLicensedHost(hostName))
                    return true;

                // Hostname not authorized - build appropriate error message
                string expectedHostNames;
                // Example: HostNames {"web1","web2"} checked on host "web3" gives the expected
                // list "web1, web2". %1 gets that list, and both %2 and %3 get the host name.
                if (licenseInfo.HostNames != null && licenseInfo.HostNames.Length > 0)
                {
                    expectedHostNames = string.Join(", ", licenseInfo.HostNames);
                }
                else
                {
                    // Fallback for edge cases
                    expectedHostNames = licenseInfo.LicenseVersion == 1
                        ? licenseInfo.UserData
                        : "No valid hostnames configured";
                }

                string message = GetSystemMessage("frmTitleDefaultDomain_aspxMsgLicenseHostIsNotValid")
                                 .Replace("%1", expectedHostNames)
                                 .Replace("%2", hostName)
                                 .Replace("%3", hostName);

                DisplayLocalFormErrorMsg(message, Color.Red);
                return false;
            }
            else
            {
                string message;
                // A license without user data can never match a host. Only the message text
                // differs, between evaluation and full licenses.
                if (licenseInfo.Evaluation == false)
                    message = GetSystemMessage("frmTitleDefaultDomain_aspxMsgLicenseHostIsNotValidNoUserData")
                            .Replace("%1", hostName);
                else
                    message = GetSystemMessage("frmTitleDefaultDomain_aspxMsgLicenseHostIsNotValidNoUserDataEvaluation")
                            .Replace("%1", hostName);

                DisplayLocalFormErrorMsg(message, Color.Red);
                return false;
            }
        }

        /// <summary>
        /// CheckSessionState
        /// </summary>
        /// <param name="ospSession"></param>
        /// <param name="autoSign"></param>
        /// <returns></returns>
        bool CheckSessionState(spSession ospSession, bool autoSign)
        {
            // With no session object or no stage, the first-factor layout is restored and false is
            // returned. Otherwise the page locks domain and username, hides the password, shows
            // the OTP and option rows plus a cancel button, and turns on only the allowed
            // second-factor buttons.
            if (Session[spSession.SESSION_CONST] == null || Session["2famode"] == null)
            {
                tbxDomain_Name.Enabled = true;
                tbxUser_Name.Enabled = true;

                tbxPassword.Visible = true;
                lblPassword.Visible = true;
                    
                btnLogin.Text = GetSystemMessage("GEN_ButtonLogin");
                btnLogin.Visible = true;

                OtpOptions.Visible = false;
                AuthOptions.Visible = false;

                DisplayLocalFormErrorMsg("Enter your login credentials", Color.White);

                return false;
            }

            tbxDomain_Name.Enabled = false;
            tbxUser_Name.Enabled = false;

            tbxPassword.Visible = false;
            lblPassword.Visible = false;

            btnUseFidoToken.Value = GetSystemMessage("frmTitleEnterOTP_aspxButtonUseFidoToken");
            btnUseFidoToken.Visible = true;
            chkAlwaysUseFidoSecurityKey.Text = GetSystemMessage("frmTitleLogin_aspxAlwaysUseSecurityKey");
            chkAlwaysUseFidoSecurityKey.Visible = true;

            btnLogin.Visible = false;
            btnCancel2FA.Visible = true;

            OtpOptions.Visible = true;
            AuthOptions.Visible = true;

            // Every method is hidden first, so only the methods found in the list become visible.
            SetAllLoginMethods(false);

            string loginMethods = Get2FaLoginMethods();

            // The partner's list takes precedence, and the configuration list is used only when
            // the partner list is empty.
            if (loginMethods.IsNullOrEmpty() == true)
            {
                loginMethods = SyleLioConfiguration.Login2FAMethods;
            }

            if (loginMethods.IsNullOrEmpty() == true)
            {
                // An empty list leaves all method buttons and their label hidden, while the OTP
                // box is still shown.
                return true;
            }

            string[] checkMethods = loginMethods.Split(new char[] {','});

            // show options for user to select which 2FA to use
            btnSendVoiceOTP.Visible = SendOTPDeliveryMethodsExtensions.IsSendOtpDeliveryMethodAllowed(checkMethods, SendOtpDeliveryMethod.VOICE);
            btnEMailOTP.Visible = SendOTPDeliveryMethodsExtensions.IsSendOtpDeliveryMethodAllowed(checkMethods, SendOtpDeliveryMethod.EMAIL);
            btnSendSMSOTP.Visible = SendOTPDeliveryMethodsExtensions.IsSendOtpDeliveryMethodAllowed(checkMethods, SendOtpDeliveryMethod.TEXT_MESSAGE);
            
            btTapAuthPush.Visible = SendOTPDeliveryMethodsExtensions.IsPushDeliveryMethodAllowed(checkMethods, SendPushMessageDeliveryMethod.AUTOMATIC);
            btSMSPush.Visible = SendOTPDeliveryMethodsExtensions.IsPushDeliveryMethodAllowed(checkMethods, SendPushMessageDeliveryMethod.SMS_PUSH);
            btVoicePush.Visible = SendOTPDeliveryMethodsExtensions.IsPushDeliveryMethodAllowed(checkMethods, SendPushMessageDeliveryMethod.VOICE);

            // The "other options" caption shows only when at least one method button is visible.
            lblAuthOptions.Visible = (btnSendVoiceOTP.Visible || btnEMailOTP.Visible || btnSendSMSOTP.Visible || btTapAuthPush.Visible || btSMSPush.Visible || btVoicePush.Visible);

            return true;
        }

        private static string CreateJsonIntProperty(string prop, int val, bool lastProp)
        {
            // Builds a JSON member by hand. Example: ("errorCode", 5, false) gives ` "errorCode":
            // 5,`, with a trailing comma unless the member is last.
            string jsonProp = " \"" + prop + "\": " + val.ToString();
            if (lastProp == false)
                jsonProp += ",";

            return jsonProp;
        }

        private static string CreateJsonStringProperty(string prop, string val, bool lastProp)
        {
            // The value passes through JavaScriptStringEncode before it is wrapped in quotes.
            string jsonProp = " \"" + prop + "\": " + "\"" + val.JavaScriptStringEncode() + "\"";
            if (lastProp == false)
                jsonProp += ",";

            return jsonProp;
        }

        /// <summary>
        /// DisplayLocalFormErrorMsg
        /// </summary>
        /// <param name="errorMsg"></param>
        /// <param name="color"></param>
        void DisplayLocalFormErrorMsg(string errorMsg, Color color)
        {
            // All messages on this page go to phErrorMsgBox unless another placeholder is passed.
            DisplayLocalFormErrorMsg(phErrorMsgBox, errorMsg, color);
        }

        /// <summary>
        /// DisplayLocalFormErrorMsg
        /// </summary>
        /// <param name="placeHolder"></param>
        /// <param name="item"></param>
        /// <param name="color"></param>
        /// <param name="showImage"></param>
        void DisplayLocalFormErrorMsg(PlaceHolder placeHolder, string item, Color color, bool showImage = false)
        {
            // Wraps a single message and colour into one-item lists for the list overload.
            ArrayList items = new ArrayList();
            ArrayList colors = new ArrayList();

            items.Add(item);
            colors.Add(color);

            DisplayLocalFormErrorMsg(placeHolder, items, colors, showImage);
        }

        /// <summary>
        /// DisplayLocalFormErrorMsg
        /// </summary>
        /// <param name="placeHolder"></param>
        /// <param name="items"></param>
        /// <param name="colors"></param>
        /// <param name="showImage"></param>
        void DisplayLocalFormErrorMsg(PlaceHolder placeHolder, ArrayList items, ArrayList colors, bool showImage = false)
        {
            PlaceHolder PH = placeHolder;

            // Once the first label exists, later calls in the same request do nothing, so only the
            // first message is shown. For example, an invalid-domain message hides any error
            // raised later in the same click.
            if (PH.FindControl("lblErrorMsgBoxLabel0") != null)
                return;

            for (int idx = 0; idx < items.Count; idx++)
            {
                // create div
                HtmlGenericControl div1 = new HtmlGenericControl("DIV")
                {
                    EnableTheming = false,
                    ClientIDMode = System.Web.UI.ClientIDMode.Static,
                    ID = "mbar",
                };

                var divClass = "UImessagebar";
                var imageName = "~/images/icons-mini/";

                // Colour selects the CSS modifier and icon: Red gives error and stop.png, Green
                // success, Yellow warning, White info. Other colours, such as Black, add no
                // modifier, and an item with no colour entry gets the default text class.
                if (idx < colors.Count)
                {
                    if ((Color)colors[idx] == Color.Red)
                    {
                        divClass += " UImessagebar-error";
                        imageName += "stop.png";
                    }
                    else if ((Color)colors[idx] == Color.Green)
                    {
                        divClass += " UImessagebar-success";
                        imageName += "ok.png";
                    }
                    else if ((Color)colors[idx] == Color.Yellow)
                    {
                        divClass += " UImessagebar-warning";
                        imageName += "attention.png";
                    }
                    else if ((Color)colors[idx] == Color.White)
                    {
                        divClass += " UImessagebar-info";
                        imageName += "exclam-blue16x16.png";
                    }
                }
                else
                {
                    divClass += " UIerrormsgtext-default";
                    imageName += "exclam-blue16x16.png";
                }

                // set class to apply text color
                div1.Attributes["class"] = divClass;

                // The icon is added only when showImage is true; the label is always added after
                // it.
                if(showImage == true)
                {
                    System.Web.UI.WebControls.Image image1 = new System.Web.UI.WebControls.Image { ID = ("lblErrorMsgBoxImage" + idx), ImageUrl = imageName };
                    div1.Controls.Add(image1);
                }

                // create label
                Label lbl1 = new Label { ID = ("lblErrorMsgBoxLabel" + idx), Text = (string)items[idx], EnableTheming = false };
                div1.Controls.Add(lbl1);

                // add div to placeholder control
                PH.Controls.Add(div1);
            }
        }

        /// <summary>
        /// FormatAjaxResponse
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        static string FormatAjaxResponse(int errorCode, string errorMsg)
        {
            // Example: (3, "no session") gives `{ "errorCode": 3, "errorMessage": "no session"}`.
            StringBuilder jsonString = new StringBuilder();
            jsonString.Append("{");
            jsonString.Append(CreateJsonIntProperty("errorCode", errorCode, false));
            jsonString.Append(CreateJsonStringProperty("errorMessage", errorMsg, true));
            jsonString.Append("}");

            return jsonString.ToString();
        }

        /// <summary>
        /// True until both the session object and the stage marker exist, which is the same test
        /// CheckSessionState uses for its first-factor layout.
        /// </summary>
        bool IsFirstFactor => Session[spSession.SESSION_CONST] == null || Session["2famode"] == null;

        /// <summary>
        /// Get2FALoginMethods
        /// </summary>
        /// <returns></returns>
        string Get2FaLoginMethods()
        {
            // No partner means no partner-specific list, so CheckSessionState uses the
            // configuration list. The partner's RadiusClientIPList field is read as the
            // comma-separated method list. Any exception is swallowed, and the result is empty.
            if (_partnerId == -1)
                return string.Empty;

            var login2fAmethods = string.Empty;

            Connection conn1 = new Connection();
            try
            {
                if (conn1.Connect() == true)
                {
                    conn1.OpenConnection();

                    InterfacePartner dbObject = new InterfacePartner();
                    TablePartner partner1 = dbObject.GetPartner(conn1, _partnerId);

                    if (partner1 != null && partner1.RadiusClientIPList.IsNullOrEmpty() == false)
                    {
                        login2fAmethods = partner1.RadiusClientIPList;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                conn1.CloseConnection();
            }

            return login2fAmethods;
        }

        /// <summary>
        /// GetDirectoryType
        /// </summary>
        /// <returns></returns>
        short GetDirectoryType()
        {
            // Returns 0 when the partner's directory type is unset, or -1 after auditing a connect
            // failure or exception.
            short sAuthType = 0;

            Connection conn1 = new Connection();
            try
            {
                if (conn1.Connect() == true)
                {
                    conn1.OpenConnection();

                    TablePartnerSettings partnerSettings = new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(conn1, _partnerId) ?? new InterfacePartnerSettings().GetDefaultSettings();

                    // the directory auth type might not be set
                    if (partnerSettings.DirectoryAuthType != null)
                    {
                        sAuthType = partnerSettings.DirectoryAuthType.Value;
                    }
                }
                else
                {
                    WriteAuditRecord(AuditAction.AdminLogin, AuditResultCode.PartnerLoginFailed, AuditSeverity.Error, conn1.GetLastError());
                    return -1;
                }
            }
            catch (Exception e1)
            {
                WriteAuditRecord(AuditAction.AdminLogin, AuditResultCode.PartnerLoginFailed, AuditSeverity.Error, e1.Message);
                return -1;
            }
            finally
            {
                conn1.CloseConnection();
            }

            return sAuthType;
        }

        /// <summary>
        /// IsThereFidoU2FDevices
        /// </summary>
        /// <param name="ospSession"></param>
        /// <returns></returns>
        bool IsThereFidoU2FDevices(spSession ospSession)
        {
            // True when the user owns a FIDO or a FIDO2 device. A null session, a missing user or
            // an exception all give false.
            bool retFlag = false;

            Connection conn1 = new Connection();

            InterfaceDevice deviceDbObject = new InterfaceDevice();

            try
            {
                if (conn1.Connect() == true)
                {
                    conn1.OpenConnection();

                    if (ospSession != null)
                    {
                        if (ospSession.CurrentUser != null)
                        {
                            // FIDO settings - SURE-1137
                            if (deviceDbObject.FindDeviceByDeviceType(conn1, ospSession.CurrentUser.Id, DeviceType.FIDO) != null)
                                retFlag = true;
                            else if (deviceDbObject.FindDeviceByDeviceType(conn1, ospSession.CurrentUser.Id, DeviceType.FIDO2) != null)
                                retFlag = true;
                        }

                        conn1.CloseConnection();
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                conn1.CloseConnection();
            }

            return retFlag;
        }

        /// <summary>
        /// ProcessPost
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="pushToken"></param>
        /// <returns></returns>
        bool ProcessPost(Connection conn, string pushToken)
        {
            // Runs the polling loop on a task and waits for it, so the request thread blocks until
            // the push resolves. On success the OTP stage is marked done and the page redirects to
            // home.aspx. The connection is closed here, including the one handed in by
            // btnLogin_Click.
            string errorMsg = string.Empty;

            try
            {
                // errorMsg is written through the lambda's out argument and is read only after
                // Wait returns.
                var t = Task<bool>.Factory.StartNew(() => WaitForPushResponse(conn, pushToken, out errorMsg));
                t.Wait();

                if (t.Result == true)
                {
                    WriteAuditRecord(AuditAction.AdminLogin, AuditResultCode.Success, AuditSeverity.Informational,
                        GetSystemMessage("frmTitleEnterOTP_aspxMsgLoginOK"), m_ospSession.CurrentUser);

                    m_ospSession.OtpValidated = true;
                    Session["2famode"] = null;

                    Response.Redirect("home.aspx", false);

                    return true;
                }
                else
                {
                    DisplayLocalFormErrorMsg(errorMsg, Color.Red);
                }

            }
            catch (Exception e1)
            {
                DisplayLocalFormErrorMsg(e1.Message, Color.Red);
                WriteAuditRecord(AuditAction.AdminLogin, AuditResultCode.PartnerLoginFailed, AuditSeverity.Error,
                    e1.Message, m_ospSession.CurrentUser);
            }
            finally
            {
                conn.CloseConnection();
            }

            return false;
        }

        /// <summary>
        /// RegisterPushPostBackScriptBlock
        /// </summary>
        private void RegisterPushPostBackScriptBlock()
        {
            // Emits a startup script that hides the option rows and buttons, starts a progress
            // ticker, and posts back as btnLogin. The click handler can then run the push-wait
            // branch.
            StringBuilder oSb = new StringBuilder();

            // ********
            // reference for timer, https://developer.mozilla.org/en-US/docs/Web/API/WindowTimers.setInterval

            oSb.Append("<script type=\"text/javascript\">\n");
            oSb.Append("  function SetProgress() {\n");
            oSb.Append("    var span = document.getElementById('ticker');\n");
            oSb.Append("    span.style.visibility = \"visible\";\n");
            oSb.Append("    span.style.fontSize = \"xx-large\";\n");
            oSb.Append("    span.style.color = \"green\";\n");
            oSb.Append("    var int = setInterval(function () {\n");
            // Each tick appends a 10-character ". . .     " block. Starting from an empty span,
            // the eighth tick reaches 80 characters, which exceeds 70, so the ticker resets to one
            // block.
            oSb.Append("      if ((span.innerHTML += '. . .     ').length > 70)\n");
            oSb.Append("        span.innerHTML = '. . .     ';\n");
            oSb.Append("    }, 1000);\n"); // 1000 ms = 1 sec
            oSb.Append("  }\n");

            oSb.Append("  function SetPushPostback()\n");
            oSb.Append("  {\n");

            oSb.Append("    document.getElementById(\"OtpOptions\").style.visibility = \"hidden\";\n");
            oSb.Append("    document.getElementById(\"AuthOptions\").style.visibility = \"hidden\";\n");
            oSb.Append("    document.getElementById(\"btnLogin\").style.visibility = \"hidden\";\n");
            oSb.Append("    document.getElementById(\"hplForgotPassword\").style.visibility = \"hidden\";\n");
            oSb.Append("    document.getElementById(\"btnUseFidoToken\").style.visibility = \"hidden\";\n");

            oSb.Append("    SetProgress();\n");
            oSb.Append("    __doPostBack(\"btnLogin\", \"\");\n");
            oSb.Append("  }\n");

            oSb.Append("  SetPushPostback();\n");
            oSb.Append("</script>");

            ClientScript.RegisterStartupScript(GetType(), "ShowPushPostback", oSb.ToString());
        }

        /// <summary>
        /// ShowFidoScriptBlock
        /// </summary>
        private void ShowFidoScriptBlock()
        {
            // At the first factor, FIDO requires user verification and the button follows the
            // partner's passwordless setting. At the second factor, verification is off and the
            // button shows only if second-factor FIDO is enabled and the user owns a FIDO device.
            // bool.ToString gives "True" or "False", lowered here to JavaScript literals.
            StringBuilder oSb = new StringBuilder();

            if (IsFirstFactor == true)
            {
                oSb.Append("<script type=\"text/javascript\">\n");
                oSb.Append("  var RequireFidoUserVerification=true;\n");
                oSb.Append("  var showUseFidoBtn=" + SyleLioConfiguration.FidoPasswordlessEnabled( LoginPartnerSettings).ToString().ToLower() + ";\n");
                oSb.Append("</script>");
            }
            else
            {
                oSb.Append("<script type=\"text/javascript\">\n");
                oSb.Append("  var RequireFidoUserVerification=false;\n");
                oSb.Append("  var showUseFidoBtn=" + ((SyleLioConfiguration.FidoSecondFactorEnabled(LoginPartnerSettings) && IsThereFidoU2FDevices((spSession)Session[spSession.SESSION_CONST])).ToString().ToLower()) + ";\n");
                oSb.Append("</script>");
            }

            ClientScript.RegisterClientScriptBlock(GetType(), "ShowSign", oSb.ToString());
        }

        /// <summary>
        /// SetAllLoginMethods
        /// </summary>
        /// <param name="visible"></param>
        void SetAllLoginMethods(bool visible)
        {
            // Turns every second-factor option button and its caption on or off together.
            btnSendSMSOTP.Visible = visible;
            btnEMailOTP.Visible = visible;
            btnSendVoiceOTP.Visible = visible;
            btTapAuthPush.Visible = visible;
          
            btVoicePush.Visible = visible;
            btSMSPush.Visible = visible;

            lblAuthOptions.Visible = visible;

        }
        /// <summary>
        /// TurnOffPushMode
        /// </summary>
        void TurnOffPushMode()
        {
            // Clears the push markers in the session, so the next postback's Page_Load leaves
            // _smsPushQuestionInProgress false. The OTP box is reset to an empty, editable field.
            tbxOTP.Enabled = true;
            tbxOTP.Text = string.Empty;
            Session["SmsPushQuestionInProgress"] = null;
            Session["SmsPushAuthUserReqId"] = null;
        }

        /// <summary>
        /// ValidateDomain
        /// </summary>
        /// <param name="domain"></param>
        /// <param name="bHosted"></param>
        /// <returns></returns>
        bool ValidateDomain(string domain, bool bHosted)
        {
            // Hosted installs look up the typed domain, while non-hosted installs always use the
            // default domain and ignore the text. A miss is audited with the client IP, and the
            // session partner values are reset to -1 and empty.
            Connection conn1 = new Connection();
            try
            {
                if (conn1.Connect() == false)
                {
                    WriteAuditRecord(AuditAction.AdminLogin, AuditResultCode.PartnerUserLoginFailedInvalidDomain, AuditSeverity.Error, conn1.GetLastError());
                    return false;
                }

                conn1.OpenConnection();
                InterfacePartner dbObject = new InterfacePartner();
                TablePartner partner1 = bHosted == true ? dbObject.GetDomain(conn1, domain) : dbObject.GetDefaultDomain(conn1);
                if (partner1 == null)
                {
                    string sIpAddress = GetIpAddressData().ToString();
                    // An empty domain uses the no-domain audit text, which includes only the IP.
                    string sErrorDetail = domain.IsNullOrEmpty() == true ?
                        GetSystemMessage("frmTitleDefaultDomain_aspxMsgNoDomainSpecificedAudit").Replace("%1", sIpAddress) :
                        GetSystemMessage("frmTitleDefaultDomain_aspxMsgInvalidDomainAudit").Replace("%2", domain).Replace("%1", sIpAddress);

                    WriteAuditRecord(AuditAction.AdminLogin, AuditResultCode.PartnerUserLoginFailedInvalidDomain, AuditSeverity.Warning, sErrorDetail);
                    DisplayLocalFormErrorMsg(GetSystemMessage("frmTitleDefaultDomain_aspxMsgInvalidDomain"), Color.Red);

                    Session["PartnerId"] = -1;
                    Session["DomainName"] = string.Empty;

                    return false;
                }

                // A found partner still has to pass the IP check in the overload below.
                return ValidateDomain(partner1, bHosted);
            }
            catch (Exception e1)
            {
                WriteAuditRecord(AuditAction.AdminLogin, AuditResultCode.PartnerUserLoginFailedInvalidDomain, AuditSeverity.Error,
                    "Exception occurred in default.aspx. ERROR=" + e1.Message);

                DisplayLocalFormErrorMsg(GetSystemMessage("frmTitleDefaultDomain_aspxMsgInvalidDomain") + " Request failed. Check log for more info.", Color.Red);
                return false;
            }
            finally
            {
                conn1.CloseConnection();
            }
        }

        bool ValidateDomain(TablePartner partner, bool bHosted)
        {
            var ipAddress = GetIpAddressData().ToString();

            // With an allowed-IP list, the client IP must match it. A mismatch shows the same
            // invalid-domain text the user would see for an unknown domain, and is audited as a
            // CriticalError against the partner with user id -1. An empty list admits any IP.
            if (partner.ServerIPList.IsNullOrEmpty() == false)
            {
                if (Util.ValidateClientIpEx(partner.ServerIPList, ipAddress, out _) == false)
                {
                    DisplayLocalFormErrorMsg(GetSystemMessage("frmTitleDefaultDomain_aspxMsgInvalidDomain"), Color.Red);

                    var auditDetail = GetSystemMessage("frmTitleDefaultDomain_aspxMsgInvalidDomainAuditIpException")
                        .Replace("%2", partner.DomainName)
                        .Replace("%1", ipAddress);

                    WriteAuditRecord(partner.Id, -1, AuditResultCode.PartnerUserLoginFailedInvalidDomain,
                        AuditSeverity.CriticalError, AuditAction.AdminLogin, auditDetail);

                    return false;
                }
            }

            // Success is the only place where the canonical domain, Session["PartnerId"] and
            // _partnerId are set together.
            tbxDomain_Name.Text = partner.DomainName;
            Session["PartnerId"] = partner.Id;
            _partnerId = partner.Id;
            Session["DomainName"] = partner.DomainName;
            return true;
        }

        /// <summary>
        /// ValidateOtp
        /// </summary>
        /// <param name="conn"></param>
        void ValidateOtp(Connection conn)
        {
            // Spaces are removed from the code, so " 123 456 " becomes "123456".
            tbxOTP.Text = tbxOTP.Text.Trim().Replace(" ", "");
            var smsPushReqUserId = Session["SmsPushAuthUserReqId"];
            // When a pushed question is pending with a request id, that id is validated in place
            // of the typed text.
            if (_smsPushQuestionInProgress && smsPushReqUserId != null && !smsPushReqUserId.ToString().IsNullOrEmpty())
            {
                _smsPushQuestionInProgress = false;

                tbxOTP.Text = smsPushReqUserId.ToString();
            }

            var ip = GetIpAddressData();
            InterfacePartnerUser dbObject = new InterfacePartnerUser();
            AuditResultCode res = null;
            int deviceId = 0;
            var bAuthorized = dbObject.ValidatePartnerUserOtp(conn, m_ospSession.CurrentUser, tbxOTP.Text, _smsPushQuestionInProgress, false, ip, ref res, ref deviceId);

            // Clears the box once a request id was placed in it, so the id is not sent back in the
            // page.
            if (smsPushReqUserId != null && !smsPushReqUserId.ToString().IsNullOrEmpty())
            {
                tbxOTP.Text = string.Empty;
            }

            if (bAuthorized == true)
            {
                WriteAuditRecord(AuditAction.AdminLogin, AuditResultCode.Success, AuditSeverity.Informational,
                    GetSystemMessage("frmTitleEnterOTP_aspxMsgLoginOK"), m_ospSession.CurrentUser);

                m_ospSession.OtpValidated = true;
                Session["2famode"] = null;

                Response.Redirect("home.aspx", false);
            }
            else
            {
                // A too-early result while a push question is pending keeps push mode, so the user
                // can try again. Every other failure shows a message, clears push mode and hides
                // the login button.
                if (Session["SmsPushQuestionInProgress"] != null && res == AuditResultCode.PushBadTooEarly)
                {
                    DisplayLocalFormErrorMsg(GetSystemMessage("frmTitleEnterOTP_aspxMsgPushNotAuthenticated"), Color.Red);
                }
                else
                {
                    string msg = string.Empty;

                    if (Session["SmsPushQuestionInProgress"] != null)
                    {
                        msg = GetSystemMessage("frmTitleEnterOTP_aspxMsgPushNotAuthenticated");
                    }
                    else if(res == AuditResultCode.DeviceDisabled || 
                            res == AuditResultCode.MaximumFailedOTPRequestsExceeded ||
                            res == AuditResultCode.NoDevicesAvailable ||
                            res == AuditResultCode.NoDevicesDefined ||
                            res == AuditResultCode.PartnerUserLoginFailedInvalidToken ||
                            res == AuditResultCode.OTPInvalid ||
                            res == AuditResultCode.OTPTypeInvalid ||
                            res == AuditResultCode.PartnerUserLoginFailedInvalidOTP)
                    {
                        // Device and OTP failures all map to one generic passcode message. Any
                        // other result shows the database layer's last error.
                        msg = GetSystemMessage("frmTitleEnterOTP_aspxMsgSendPasscodeError");
                    }
                    else
                    {
                        msg = dbObject.GetLastError();
                    }

                    DisplayLocalFormErrorMsg(msg, Color.Red);
                    TurnOffPushMode();
                    btnLogin.Visible = false;
                }
            }
        }

        /// <summary>
        /// WaitForPushResponse
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="pushToken"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        bool WaitForPushResponse(Connection conn, string pushToken, out string errorMsg)
        {
            // Polls every 1.5 seconds while the result is PushBadTooEarly. The loop ends only when
            // validation succeeds or returns any other code.
            InterfacePartnerUser dbObject = new InterfacePartnerUser();

            errorMsg = string.Empty;

            AuditResultCode res = null;
            int deviceId = 0;
            var ip = GetIpAddressData();
            // waits for push response from mobile device
            while (true)
            {
                if (dbObject.ValidatePartnerUserOtp(conn, m_ospSession.CurrentUser, pushToken, false, true, ip, ref res, ref deviceId))
                {
                    return true;
                }

                if (res != AuditResultCode.PushBadTooEarly)
                {
                    break;
                }

                Thread.Sleep(1500);
            }

            // An expired or cancelled push gets a message asking to send again; every other
            // failure asks the user to contact an administrator.
            if (res == AuditResultCode.PushExpiredFailure)
            {
                errorMsg = "Push authentication expired or was canceled. Try sending again.";
            }
            else
            {
                errorMsg = "Push authentication failed. Contact your administrator.";
            }

            return false;
        }

        /// <summary>
        /// WaitOnPush
        /// </summary>
        /// <returns></returns>
        static bool WaitOnPush()
        {
            // Returns the configured flag that decides whether a login click may block waiting for
            // a push answer.
            return SyleLioConfiguration.WaitOnPush;
        }

        #endregion
    }
}
