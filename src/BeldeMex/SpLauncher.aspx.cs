/*
 * Serves a launch request: it checks that the user is signed in and verified, then sends a SAML2
 * assertion to the user's selected SSO application, or redirects or stops as that application's
 * settings say. Page_Load opens one database connection and passes it to every lookup. When no web
 * session exists and both the "ai" and "tk" query values are present, ProcessTokenRequest checks
 * the mobile token and CreateSurePassUserSessionFromToken stores a new spSession, which the rest
 * of Page_Load then reads. Most failures write a system message with "%1" replaced by an error
 * code, and many also write an audit record. The connection is closed in a finally block on every
 * path.
 */
using Newtonsoft.Json;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;
using SyleLioClassLib.Utility;
using System;
using System.Linq;
using System.Web;
using System.Configuration;
using System.Diagnostics;
using System.Web.Security;



namespace BeldeMex
{
    public partial class SpLauncher : spCommonPage
    {
        public string Body = string.Empty;
        public string Login = string.Empty;

        //===================================================================
        protected void Page_Load(object sender, EventArgs e)
        //===================================================================
        {

        
            // Holds the error page text for whichever check fails; each failure path fills it and
            // writes it as the whole response.
            string responseHTML;
            // Stays empty unless the SSO application has its own SSORelayState, so the assertion
            // is sent with an empty relay state by default.
            string relayState = string.Empty;

            // Created before the try so that the finally block can close and dispose it even when
            // Connect fails.
            Connection conn = new Connection(); // Get database

            // Every early return below still runs the finally block, so no path leaves the
            // connection open.
            try
            {

                // On failure the page writes the error text and stops without an audit record,
                // because there is no working connection to log with.
                if (!conn.Connect(false))
                {

                    SsoUtil.WriteDiagnosticTrace("SPLauncher.aspx: aspx: Page_Load(): Error Connection to Database. ERROR=" + conn.GetLastError());

                    // The SSO_INTERNAL_ERROR_MSG template carries a "%1" placeholder, which is
                    // replaced by the string form of the error code; other failures below use the
                    // same pattern with a different code.
                    responseHTML = this.GetSystemMessage("SSO_INTERNAL_ERROR_MSG").Replace("%1", SsoUtil.SsoInternalError.DatabaseConnectionError.ToString());
                    Response.Write(responseHTML);
                    return;
                }
                else
                {
                    // Opened once here and shared by every lookup, the token process and the SAML2
                    // send below.
                    conn.OpenConnection();


                    /* ***************************************
                     *          Processes for Mobile Session
                     * ***************************************/

                    // Mobile token process
                    if (Session[spSession.SESSION_CONST]==null)
                    {
                        // Both values come from the query string, and each is null when its key is
                        // absent.
                        string tokenParam;
                        string activationKeyParam;
                        tokenParam = GetHttpVariable("tk", false);
                        activationKeyParam = GetHttpVariable("ai", false);

                        // The token is logged only as "***" or as an empty string, while the
                        // activation key is logged as given.
                        SsoUtil.WriteDiagnosticTrace("SPLauncher.aspx: aspx: Page_Load(): No Session check. tk=" + (StringExtensions.IsNullOrEmpty(tokenParam) ? string.Empty : "***") + " ai=" + activationKeyParam);
                        // Both values are needed for the token process. If either one is missing,
                        // the request goes on to CheckSession with no session built here.
                        if (!StringExtensions.IsNullOrEmpty(tokenParam) && !StringExtensions.IsNullOrEmpty(activationKeyParam))
                        {
                            // Starts the mobile token login, which can create the missing session
                            // before CheckSession runs.
                            SsoUtil.WriteDiagnosticTrace("SPLauncher.aspx: aspx: Page_Load(): Starting Token Process");

                            // Process update session and login
                            if (ProcessTokenRequest(conn) == false)
                            {
                                // A false result is a security violation and this login flow will not work
                                SsoUtil.WriteDiagnosticTrace("SPLauncher.aspx: aspx: Page_Load(): processTokenRequest() returned false");
                                // A failed token process leaves only what ProcessTokenRequest
                                // wrote. For a missing activation record or an exception that is
                                // the login-failure text; for a token mismatch, expiry or missing
                                // expiration the response body is empty.
                                return;
                            }
                        }
                    }

                    // This trace is written whether or not the token process ran.
                    SsoUtil.WriteDiagnosticTrace("SPLauncher.aspx: aspx: Page_Load(): Session Exists");

                    // Check to make certain session exists
                    CheckSession();

                    /* ***************************************
                     *          SingleFactor Check
                     * ***************************************/

                    // First lets query partner setup for this PartnerId to make certain that the partner SSO settings
                    // if a is configured to support direct access of "SingleFactor" login then we must bypass all multifactor 
                    // checks.
                    TablePartnerSSOSettings tPartnerSSOSettings;
                    // CurrentUser is read here before the null check further down, so a null user
                    // throws at this point and the outer catch writes the Exception error page.
                    tPartnerSSOSettings = new InterfacePartnerSsoSettings().GetPartnerSsoSettingsByPartnerId(conn, MOspSession.CurrentUser.PartnerId);
                        
                    
                    // Single-factor access is off by default. It is turned on only when the
                    // partner settings exist, their AllowSingleFactor reads as "1", and the device
                    // lookup finds nothing for the user.
                    bool allowSingleFactor;
                    allowSingleFactor = false;
                    if (tPartnerSSOSettings != null)
                    {
                        if (tPartnerSSOSettings.AllowSingleFactor != null)
                        {
                            // The comparison is on the value's string form, so any value other
                            // than "1" (for example "0" or "true") keeps the multifactor rule.
                            if (tPartnerSSOSettings.AllowSingleFactor.ToString().Equals("1"))
                            {
                                // check if user has additional authenticator
                                var userDevice = SsoUtil.GetSyleLioUserDevices(conn, MOspSession.CurrentUser.Id);
                                // Only a null result counts as having no additional authenticator;
                                // any non-null result keeps the OTP rule in force.
                                if (userDevice == null)
                                {
                                    allowSingleFactor = true;  //this allows for single factor
                                }
                            }
                        }
                    }

                    // A session whose OTP is not validated may launch only under the single-factor
                    // rule above.
                    if (!MOspSession.OtpValidated && !allowSingleFactor)
                    {
                        SsoUtil.WriteDiagnosticTrace("SPLauncher.aspx: aspx: Page_Load(): ERROR=Invalid Request. !MOspSession.OtpValidated && !allowSingleFactor");
                        responseHTML = GetSystemMessage("SSO_INTERNAL_ERROR_MSG").Replace("%1", SsoUtil.SsoInternalError.InvalidAuthFlow.ToString());
                        Response.Write(responseHTML);
                        // The audit record has no user attached and uses the error page text as
                        // its message.
                        SsoUtil.WriteLogInfo(conn, null, SsoUtil.SsoInitiator.SP, AuditResultCode.SSOInternalError, AuditSeverity.Error, responseHTML, "", this);
                        return;
                    }

                    /* ***********************************
                     *  Obtain SsoAppId for Sp Post back 
                     * 
                     */

                    string ssoAppIdTxt;
                    // A "sid" in the query string replaces any application id stored earlier.
                    // Later requests without "sid" reuse the stored value.
                    ssoAppIdTxt = GetHttpVariable("sid", false);
                    if (!StringExtensions.IsNullOrEmpty(ssoAppIdTxt))
                    {
                        Session["SSOPartnerAppId"] = ssoAppIdTxt;  // dynamically added for mobile
                    }


                    // Null means that neither this request nor an earlier one in the session
                    // supplied a "sid".
                    if (Session["SSOPartnerAppId"] == null)
                    {
                        SsoUtil.WriteDiagnosticTrace("SPLauncher.aspx: aspx: Page_Load(): ERROR= Session[\"SSOPartnerAppId\"] == null");
                        responseHTML = this.GetSystemMessage("SSO_INTERNAL_ERROR_MSG").Replace("%1", SsoUtil.SsoInternalError.InvalidSsoAppId.ToString());
                        Response.Write(responseHTML);
                        SsoUtil.WriteLogInfo(conn, null, SsoUtil.SsoInitiator.SP, AuditResultCode.SSOInternalError, AuditSeverity.Error, responseHTML, "", this);
                        return;
                    }

                    // Obtain numeric ssoAppId
                    int ssoAppId;
                    // The -1 is never used for a lookup, because a failed conversion returns from
                    // the catch below.
                    ssoAppId = -1; // initial condition and means as error
                    try
                    {
                        // For a string value, "12" gives 12, while "abc" or "1.5" throws a
                        // FormatException and a value beyond the Int32 range throws an
                        // OverflowException. Either exception leads to the InvalidSsoAppId page.
                        ssoAppId = Convert.ToInt32(Session["SSOPartnerAppId"]);
                    }
                    catch (Exception)
                    {
                        SsoUtil.WriteDiagnosticTrace("SPLauncher.aspx: aspx: Page_Load(): ERROR= Session[\"SSOPartnerAppId\"] != numeric");
                        responseHTML = this.GetSystemMessage("SSO_INTERNAL_ERROR_MSG").Replace("%1", SsoUtil.SsoInternalError.InvalidSsoAppId.ToString());
                        Response.Write(responseHTML);
                        SsoUtil.WriteLogInfo(conn, null, SsoUtil.SsoInitiator.SP, AuditResultCode.SSOInternalError, AuditSeverity.Error, responseHTML, "", this);
                        return;
                    }


                    /* ***********************************
                     *  Obtain and audit process for logged in partner
                     * 
                     */

                    TablePartnerUser tPartnerUser;
                    // The user used for the application lookup, the policy check and the
                    // assertion.
                    tPartnerUser = MOspSession.CurrentUser;
                    if (tPartnerUser == null)
                    {
                        SsoUtil.WriteDiagnosticTrace("SPLauncher.aspx: aspx: Page_Load(): ERROR= tPartnerUser == null");
                        responseHTML = this.GetSystemMessage("SSO_INTERNAL_ERROR_MSG").Replace("%1", SsoUtil.SsoInternalError.InvalidPartnerUser.ToString());
                        Response.Write(responseHTML);
                        SsoUtil.WriteLogInfo(conn, null, SsoUtil.SsoInitiator.SP, AuditResultCode.SSOInternalError, AuditSeverity.Error, responseHTML, "", this);
                        return;
                    }

                    /* ************************************
                     * Obtain the Service Provider (SP)  
                     *  -- SP is used to identify the SSO Application for SP launch
                     *  
                     */

                    TablePartnerSSOApps tPartnerSSSOApp;

                    // The lookup takes both the user's partner id and the numeric application id
                    // from the session.
                    tPartnerSSSOApp = new InterfacePartnerSsoApps().GetPartnerSsoAppByPartnerIdByAppId(conn, tPartnerUser.PartnerId, ssoAppId);


                    if (tPartnerSSSOApp == null)
                    {
                        // Logs both ids, so that a wrong "sid" can be matched to its partner.
                        SsoUtil.WriteDiagnosticTrace($"SPLauncher.aspx: Page_Load(): Cannot load PartnerSSOAppid={ssoAppId} PartnerId={tPartnerUser.PartnerId}");
                        // This case reports InvalidSspAppId, a different code from the
                        // InvalidSsoAppId used for a missing or non-numeric id.
                        responseHTML = this.GetSystemMessage("SSO_INTERNAL_ERROR_MSG").Replace("%1", SsoUtil.SsoInternalError.InvalidSspAppId.ToString());
                        Response.Write(responseHTML);
                        SsoUtil.WriteLogInfo(conn, null, SsoUtil.SsoInitiator.SP, AuditResultCode.SSOInternalError, AuditSeverity.Error, responseHTML, "", this);
                        return;
                    }

                    //Now that IdP and user has been verified, the IdP can launch the SP

                    if (tPartnerSSSOApp.SSOAllowableInitiation != null && tPartnerSSSOApp.SSOAllowableInitiation == 3)
                    {
                        // With initiation mode 3 and no login URL, the request ends with only a
                        // trace, and the response body is empty.
                        if (StringExtensions.IsNullOrEmpty(tPartnerSSSOApp.SSOSPLoginURL))
                        {
                            SsoUtil.WriteDiagnosticTrace("SPLauncher.aspx: Page_Load() Processing IdPOnlyAndSPLaunch - Cannot redirect to Service Provider. SSOSPLoginURL is not set.");
                            return;
                        }

                        SsoUtil.WriteDiagnosticTrace("SPLauncher.aspx: Page_Load() - Processing IdPOnlyAndSPLaunch - Redirecting to:" + tPartnerSSSOApp.SSOSPLoginURL);
                        // Passing false stops Redirect from ending the request with a
                        // ThreadAbortException. CompleteRequest then skips the rest of the
                        // pipeline, and the return skips the assertion.
                        Response.Redirect(tPartnerSSSOApp.SSOSPLoginURL, false);

                        HttpContext.Current.ApplicationInstance.CompleteRequest();
                        return;
                    }

                    // Mode 1 ends the request with only a trace and no response text. A null mode,
                    // or any mode other than 1 or 3, goes on to the policy check and the
                    // assertion.
                    if (tPartnerSSSOApp.SSOAllowableInitiation != null && tPartnerSSSOApp.SSOAllowableInitiation == 1)
                    {
                        SsoUtil.WriteDiagnosticTrace("SPLauncher.aspx: Page_Load() - SPOnly Only cannot launch: ");
                        return;
                    }


                    // An empty or null SSORelayState leaves relayState as the empty default.
                    if (!StringExtensions.IsNullOrEmpty(tPartnerSSSOApp.SSORelayState))
                    {
                        relayState = tPartnerSSSOApp.SSORelayState;
                    }

                    //// Location Policy - Validate Source IP address per policy restrictions
                    string errorDescription;

                    // The caller's IP address and the application id are checked against policy.
                    // When the check fails, errorDescription fills "%1" of SSO_POLICY_VIOLATION,
                    // and this page writes no audit record of its own.
                    if (!SsoUtil.ValidatePolicy(conn, tPartnerUser, tPartnerSSSOApp.SSOAppId, this.GetCallingIpAddress(), SsoUtil.SsoInitiator.IdP, this, out errorDescription))
                    {
                        responseHTML = GetSystemMessage("SSO_POLICY_VIOLATION").Replace("%1", errorDescription);
                        Response.Write(responseHTML);
                        return;
                    }

                    // This is reached only when every check above has passed. The fourth argument
                    // is null.
                    SAML2Util.SendSaml2Assertion(conn, tPartnerSSSOApp, tPartnerUser,  null , relayState, this);
                }

            }
            catch (Exception eX)
            {
                // Catches any exception from the steps above, including one from the partner
                // settings lookup. ProcessTokenRequest handles its own exceptions and never
                // reaches this catch.
                SsoUtil.WriteDiagnosticTrace($"SPLauncher.aspx: Page_Load(): ERROR={eX}");
                responseHTML = this.GetSystemMessage("SSO_INTERNAL_ERROR_MSG").Replace("%1", SsoUtil.SsoInternalError.Exception.ToString());
                Response.Write(responseHTML);
                SsoUtil.WriteLogInfo(conn, null, SsoUtil.SsoInitiator.SP, AuditResultCode.SSOInternalError, AuditSeverity.Error, responseHTML, "", this);
            }
            finally
            {

                // Runs after every return and after the catch, so the connection is closed before
                // it is disposed on all paths.
                conn.CloseConnection();
                conn.Dispose();
            }
        }




        //===================================================================
        private bool CreateSurePassUserSessionFromToken(Connection conn, int partnerId, int partnerUserId)
        //===================================================================
        {
            // Loads the partner user by id, then rejects the user if it is missing, belongs to a
            // partner other than partnerId, or has a DisabledDate. Otherwise it clears the loaded
            // password and stores a new spSession with the user in the web session.
            TablePartnerUser tPartnerEmpl;
            spSession tSessionSecure;
            string authenticate;

            try
            {

                // Get requested user
                InterfacePartnerUser mPartner = new InterfacePartnerUser();

                // On a null result, the lookup's own last error becomes both the audit message and
                // the response text.
                tPartnerEmpl = mPartner.GetPartnerUser(conn, partnerUserId);
                if (tPartnerEmpl == null)
                {
                    string emsg = ((InterfaceBase)mPartner).GetLastError();
                    WriteAuditRecord(null, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Warning, AuditAction.IdentityProviderLogin.Id, AppendIpAddress(emsg));
                    SetErrorMsg(emsg);
                    return false;
                }

                // Requires the user's partner to match the partner on the activation record, so an
                // activation cannot open a session for another partner's user.
                if (tPartnerEmpl.PartnerId != partnerId)
                {
                    string eMsg = GetSystemMessage("frmTitleDefault_aspxMsgLoginFailedAccountUserMismatch");

                    WriteAuditRecord(null, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Warning, AuditAction.IdentityProviderLogin.Id, AppendIpAddress(eMsg));
                    SetErrorMsg(eMsg);
                    return false;
                }

                // Any DisabledDate value blocks the login, whether that date is in the past or the
                // future.
                if (tPartnerEmpl.DisabledDate != null)
                {
                    string eMsg = GetSystemMessage("frmTitleDefault_aspxMsgLoginFailedAcctDisabled");
                    SetErrorMsg(eMsg);
                    WriteAuditRecord(tPartnerEmpl, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Notice, AuditAction.IdentityProviderLogin.Id, AppendIpAddress(eMsg));
                    SetErrorMsg(eMsg);
                    return false;
                }
            }
            catch (Exception eX)
            {
                //  Custom Initialization Fail

                string eMsg = eX.ToString();
                // The full exception text goes only to the audit record; the response gets the
                // generic login-failure message.
                WriteAuditRecord(null, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Warning, AuditAction.IdentityProviderLogin.Id, AppendIpAddress(eMsg));
                SetErrorMsg(GetSystemMessage("ASAPI_PARTNER_USER_LOGIN_FALURE"));
                return false;
            }

            // Reset password load for security reasons
            tPartnerEmpl.LoginPassword = string.Empty;

            // new session setup
            tSessionSecure = new spSession();
            // PartnerId is copied from the loaded user, not from the partnerId argument; the check
            // above has already made the two equal.
            tSessionSecure.PartnerId = tPartnerEmpl.PartnerId;

            // Only "NO" or "FALSE" in any letter case, or "0", set HostedInstall to false. A
            // missing setting or any other value leaves the default from the spSession
            // constructor.
            authenticate = System.Configuration.ConfigurationManager.AppSettings["Installation.Hosted"];
            if (!StringExtensions.IsNullOrEmpty(authenticate))
            {
                if (authenticate.Equals("NO", StringComparison.OrdinalIgnoreCase) ||
                    authenticate.Equals("FALSE", StringComparison.OrdinalIgnoreCase) ||
                    authenticate.Equals("0"))
                {
                    tSessionSecure.HostedInstall = false;
                }
            }

            // The session built from a token starts with its OTP not validated.
            tSessionSecure.OtpValidated = false;
            tSessionSecure.IpAddress = HttpContext.Current.GetIPAddress().ToString();
            tSessionSecure.CurrentUser = tPartnerEmpl;
            tSessionSecure.Initialize(conn); // Setup base url ESSO URL

            Session["CurrentUser"] = tPartnerEmpl;
            // This is the key that Page_Load tests before starting the token process. Once it is
            // set, later requests in the same session skip the token process.
            Session[spSession.SESSION_CONST] = tSessionSecure;

            // This only traces that the session value can be read back; it does not affect the
            // result.
            if (Session[spSession.SESSION_CONST] != null)
            {
                SsoUtil.WriteDiagnosticTrace("SPLauncher.aspx: processMobileRequest() Reading back session is NOT null");
            }

            return false;
        }

        /// <summary>
        /// With post false the value comes from the query string, and with post true from the form.
        /// Either way the result is null when the key is absent. Every call in this file passes
        /// false.
        /// </summary>
        private string GetHttpVariable(string key, bool post)
        {
            if (!post)
            {
                return Request.QueryString[key];
            }
            else
            {
                return Request.Form[key];
            }
        }

        //===================================================================
        private bool  ProcessTokenRequest(Connection conn)
        //===================================================================
        {
            // "ai" selects the activation record and "tk" must equal its stored mobile session
            // token. The method returns true only when that token matches and its expiration has
            // not passed.
            String stringParam;
            String stringParam2;

            // Get variables from query string
            stringParam = GetHttpVariable("ai", false);
            stringParam2 = GetHttpVariable("tk", false);


            try
            {
                // Obtain session
                InterfacePartnerUserSsoActivation mPartnerUserSsoActivation = new InterfacePartnerUserSsoActivation();
                // Looks up the activation record by the "ai" value.
                TablePartnerUserSSOActivation tPartnerUserSSOActivation = mPartnerUserSsoActivation.FindAccountByUniqueIdentifier(conn, stringParam);

                // An unknown activation key is audited, and the login-failure text is written to
                // the response.
                if (tPartnerUserSSOActivation == null)
                {
                    // Security Violation -> Deny Request
                    string responseMessage;

                    // Security Response 
                    responseMessage = GetSystemMessage("ASAPI_PARTNER_USER_LOGIN_FALURE");   

                    WriteAuditRecord(null, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Warning, AuditAction.IdentityProviderLogin.Id, AppendIpAddress(responseMessage));
                    SetErrorMsg(responseMessage);
                    return false;
                }

                SsoUtil.WriteDiagnosticTrace("SPLauncher.aspx: ProcessTokenRequest(): QueryString[ai] found");

                // Does the access token match?
                if (!StringExtensions.IsNullOrEmpty(tPartnerUserSSOActivation.SSOMobileSessionToken))
                {
                    // Equals is case-sensitive, and a missing "tk" (null) never matches, so both
                    // lead to the mismatch branch.
                    if (tPartnerUserSSOActivation.SSOMobileSessionToken.Equals(stringParam2))
                    {
                        
                        SsoUtil.WriteDiagnosticTrace("SPLauncher.aspx: ProcessTokenRequest(): QueryString[tk] matches database");

                        // Make sure token has not expired.

                        if (tPartnerUserSSOActivation.SessionTokenExpiration != null)
                        {
                            SsoUtil.WriteDiagnosticTrace("SPLauncher.aspx: ProcessTokenRequest(): Token expiration = " + (tPartnerUserSSOActivation.SessionTokenExpiration.Value.ToString()));

                            // Local time is compared with the stored expiration. A CompareTo
                            // result of 0 or less means "now" is at or before the expiration: an
                            // expiration of 10:00:00 still accepts a request at 10:00:00 and
                            // rejects one at 10:00:01.
                            DateTime dtNow = DateTime.Now;
                            DateTime dtTokenExpire = tPartnerUserSSOActivation.SessionTokenExpiration.Value;

                            if (dtNow.CompareTo(dtTokenExpire) <= 0)
                            {
                                // The activation's session is renewed with the value 20 before the
                                // web session for the activation's partner and user is built.
                                mPartnerUserSsoActivation.RenewSecureSsoSession(conn, tPartnerUserSSOActivation, 20);
                                CreateSurePassUserSessionFromToken(conn, tPartnerUserSSOActivation.PartnerId, tPartnerUserSSOActivation.PartnerUserId);
                                SsoUtil.WriteDiagnosticTrace("SPLauncher.aspx: ProcessTokenRequest() token renews ");
                            }
                            else
                            {
                                // Appends the lookup's last error to the trace, then returns false
                                // without writing anything to the response.
                                SsoUtil.WriteDiagnosticTrace("SPLauncher.aspx: ProcessTokenRequest() session token expired" + (((InterfaceBase)mPartnerUserSsoActivation).GetLastError()));

                                return false;
                            }
                        }
                        else
                        {
                            // A token with no expiration is refused.
                            SsoUtil.WriteDiagnosticTrace("SPLauncher.aspx: ProcessTokenRequest() - PartnerUserSSOActivation.Session_Token_Expiration.IsNull = true");

                            return false;
                        }
                    }
                    else
                    {
                        // Both tokens are masked in the trace, so neither value is written to the
                        // log.
                        SsoUtil.WriteDiagnosticTrace("SPLauncher.aspx: ProcessTokenRequest() session token mismatch tPartnerUserSSOActivation.SSO_Mobile_Session_Token = *** [tk]=***");

                        return false;
                    }
                }
                else
                {
                    SsoUtil.WriteDiagnosticTrace("SPLauncher.aspx: ProcessTokenRequest() - PartnerUserSSOActivation.SSO_Mobile_Session_Token.IsNull = true");

                    return false;
                }
            }
            catch (Exception eX)
            {
                // Security Violation -> Deny Request
                SsoUtil.WriteDiagnosticTrace("SPLauncher.aspx: ProcessTokenRequest() - Exception =" + eX);
                string strResponseMessage;
                strResponseMessage = eX.ToString();
                // The exception text goes to the audit record, and the generic login-failure
                // message goes to the response.
                WriteAuditRecord(null, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.Warning, AuditAction.IdentityProviderLogin.Id, AppendIpAddress(strResponseMessage));
                SetErrorMsg(GetSystemMessage("ASAPI_PARTNER_USER_LOGIN_FALURE"));
                return false;
            }

            // Reached only through the unexpired-token branch; every other path has already
            // returned false.
            return true;
        }

        //===================================================================
        private void SetErrorMsg(string msg)
        //===================================================================
        {
            // Writes raw text to the response; the login failure message from ProcessTokenRequest
            // goes through here too.
            Response.Write(msg);
        }


        //===================================================================
        //===================================================================
    }
}
