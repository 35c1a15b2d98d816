/*
 * Serves as a base page for the identity-provider pages. CheckSession lets a request through only
 * when Session holds an spSession whose OtpValidated flag is set. Otherwise it records where to
 * resume after login (Session["ReturnURL"], plus any RelayState and posted SAMLRequest) and
 * redirects to the desktop or mobile login page, passing the domain code when one is found. The
 * other members are helpers for derived pages: caller IP lookup, message text with some entries
 * taken from application settings, setting OtpValidated on the stored session, and audit writes
 * that keep any failure in MLastError instead of throwing. MOspSession is set only by CheckSession
 * and SetOtpValidated, so it reflects Session only after one of them has run.
 */
using SyleLioClassLib;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;
using SyleLioClassLib.Services.Audit;
using SyleLioClassLib.Utility;
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Web;
using System.Web.UI;

namespace BeldeMex
{
    /// <summary>
    /// Summary description for spCommon .
    /// </summary>
    public class spCommonPage : System.Web.UI.Page
    {
        /// <summary>
        /// Three outcomes for a session check made from script calls; CheckSession itself returns
        /// nothing and redirects instead.
        /// </summary>
        public enum CheckSessionjQueryResponse { Success, SessionExpired, IpViolation };
        /// <summary>
        /// Copy of the reference read from Session[spSession.SESSION_CONST]; it stays null until
        /// CheckSession finds a session or SetOtpValidated runs with one present.
        /// </summary>
        public spSession MOspSession { get; private set; }
        /// <summary>
        /// Holds the full text of the last exception thrown by an audit write, so callers can
        /// inspect it after WriteAuditRecord returns normally.
        /// </summary>
        public String MLastError { get; private set; }
        /// <summary>
        /// Named trace source created per page instance with every level enabled; the diagnostic
        /// lines in this class go through SsoUtil.WriteDiagnosticTrace instead.
        /// </summary>
        public TraceSource MTraceSource = new TraceSource(
            "SSOTrace", SourceLevels.All);

        /// <summary>
        /// This page determines if there is a session associated with the user and if not
        /// redirects the user to the login page.
        /// </summary>
        protected void CheckSession()
        {
            // Every step below writes a trace line, so the trace shows which branch a request took
            // before any redirect ends the response.
            SsoUtil.WriteDiagnosticTrace(string.Format("spCommonPage.cs: checkSession() HttpMethod={0}", Request.HttpMethod));
            // Check if user has a session
            if (Session[spSession.SESSION_CONST] != null)
            {
                // assuming if there is a session then this proc has been successfully accessed.
                // meaning it is OK to check whether the site enforces an authtype 
                // (username, pin, etc)

                // Is user validated
                SsoUtil.WriteDiagnosticTrace(string.Format("spCommonPage.cs: checkSession() Session Found"));
                // The object was stored in Session by the login flow; only its OtpValidated flag
                // decides whether the request passes.
                MOspSession = (spSession)Session[spSession.SESSION_CONST];
                // A session whose second factor is not validated is treated the same as no
                // session: the entry is cleared below and the user goes back to login.
                if (MOspSession.OtpValidated)
                {
                    SsoUtil.WriteDiagnosticTrace(string.Format("spCommonPage.cs: checkSession() MOspSession.OtpValidated=true"));
                    // set the locale 
                    if (Request.UserLanguages != null && Request.UserLanguages.Length > 0)
                    {
                        // The try covers both culture assignments, so a tag that CultureInfo
                        // cannot resolve leaves both the formatting and the UI culture as they
                        // were.
                        try
                        {
                            // the first tag without its quality suffix (";q=0.8")
                            string language = Request.UserLanguages[0].Split(';')[0];
                            // CreateSpecificCulture turns a neutral tag such as "de" into a
                            // specific culture such as "de-DE" for dates and numbers, while the UI
                            // culture keeps the tag exactly as sent for resource lookup.
                            Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(language);
                            Thread.CurrentThread.CurrentUICulture = new CultureInfo(language);
                        }
                        catch (CultureNotFoundException)
                        {
                            // a wildcard or unknown tag leaves the culture as it is
                        }
                    }

                    // Is the user's IP address the same as the session IP address.
                    if (MOspSession.IpAddress.Equals(GetCallingIpAddress()) == false)
                    {
                        // A changed address is written to the trace, and control then continues to
                        // the return below.
                        SsoUtil.WriteDiagnosticTrace(string.Format("spCommonPage.cs: checkSession() Session IP={0} Session IP={1}", MOspSession.IpAddress, GetCallingIpAddress()));
                    }

                    // whew done. Exit.
                    SsoUtil.WriteDiagnosticTrace(string.Format("spCommonPage.cs: checkSession() EXIT - Session[\"SAMLRequest\"]={0}", Session["SAMLRequest"]));
                    // Returning here leaves Session["ReturnURL"] and the SAML entries untouched,
                    // so a validated user continues on the requested page.
                    return;
                }
                else
                {
                    // the session is not validated, so it is cleared
                    Session[spSession.SESSION_CONST] = null;
                }
            }

            // no session is found or it is not verified, so it is assumed that the secret question has not been answered.
            SsoUtil.WriteDiagnosticTrace(string.Format("spCommonPage.cs: checkSession() Session NOT Found || MOspSession.OtpValidated=true"));
            // save the current domain
            if (Request.Browser.IsMobileDevice)
            {
                // Default resume target for mobile browsers; a SAMLRequest found below replaces it
                // with the SSO service address.
                Session["ReturnURL"] = "/mobile/default.aspx";
            }
            else
            {
                // Default resume target for desktop browsers, overwritten below when the request
                // carries a SAMLRequest.
                Session["ReturnURL"] = "/default.aspx";
            }

            // Check for SAML
            SsoUtil.WriteDiagnosticTrace(string.Format("spCommonPage.cs: checkSession() Request.HttpMethod={0} Request.Url.Query={1} Document={2}",
                Request.HttpMethod, Request.Url.Query, SsoUtil.GetDocumentContents(Request)));

            // Before redirect to login page, let's stor the RelayStat, if any
            if (Request.Form["RelayState"] != null)
            {
                // RelayState is kept in Session because the redirect to the login page drops the
                // posted form, and the SAML response must return it to the service provider.
                Session["RelayState"] = Request.Form["RelayState"];
                SsoUtil.WriteDiagnosticTrace(string.Format("spCommonPage.cs: checkSession() Request.Form[\"RelayState\"] FOUND. RelayState={0}", Request.Form["RelayState"]));
            }

            // The HTTP method decides where a SAMLRequest can appear: in the query string for GET
            // (redirect binding) or in the form body for POST.
            if (Request.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase))
            {
                SsoUtil.WriteDiagnosticTrace(string.Format("spCommonPage.cs: checkSession() this is a GET request checking for SAMLRequest in querystring"));

                // Without a SAMLRequest, ReturnURL keeps the default page set above and no SAML
                // response can be produced after login.
                if (Request.QueryString["SAMLRequest"] != null)
                {
                    // the query URL-encoded, as .NET's QueryString.ToString() gives it: Mono's gives the values decoded,
                    // and its Redirect then folds a "//" of the base64 request into "/"
                    NameValueCollection query = HttpUtility.ParseQueryString(string.Empty);
                    // Add copies every key and value of the request query into a collection whose
                    // ToString re-encodes them, so the base64 request survives the later redirect.
                    query.Add(Request.QueryString);
                    // The "~/" prefix makes the address application-relative, so Response.Redirect
                    // resolves it no matter which folder the current page is in.
                    Session["ReturnURL"] = string.Format("~/SAML/SSOService.aspx?{0}", query);
                    SsoUtil.WriteDiagnosticTrace(string.Format("spCommonPage.cs: checkSession() querystring=[\"SAMLRequest\"] found. Session[\"ReturnURL\"]={0}", Session["ReturnURL"]));
                }
                else
                {
                    SsoUtil.WriteDiagnosticTrace(string.Format("spCommonPage.cs: querystring=[\"SAMLRequest\"] NOT Found. Cannot send back SAML2 response."));
                }
            }
            else if (Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                SsoUtil.WriteDiagnosticTrace(string.Format("spCommonPage.cs: checkSession() this is a POST request checking for SAMLRequest in form"));
                if (Request.Form["SAMLRequest"] != null)
                {
                    // For POST only the query string is carried in ReturnURL; the request body
                    // cannot survive a redirect, so the SAMLRequest itself goes into Session on
                    // the next line.
                    Session["ReturnURL"] = "SAML/SSOService.aspx?" + Request.QueryString;
                    // The SSO service later reads the request from Session["SAMLRequest"], since
                    // the redirected request will arrive as a GET without the original form.
                    Session["SAMLRequest"] = Request.Form["SAMLRequest"];
                    SsoUtil.WriteDiagnosticTrace(string.Format("spCommonPage.cs: checkSession() Setting: Session[\"ReturnURL\"]={0}", Session["ReturnURL"]));
                    SsoUtil.WriteDiagnosticTrace(string.Format("spCommonPage.cs: checkSession() Setting: Session[\"SAMLRequest\"]={0}", Session["SAMLRequest"]));
                }
                else
                {
                    SsoUtil.WriteDiagnosticTrace(string.Format("spCommonPage.cs: Request.Form=[\"SAMLRequest\"] NOT Found. Cannot send back SAML2 response."));
                }
            }
            else
            {
                // Any other method, such as HEAD or PUT, stores no SAML data; the user is still
                // sent to the login page below.
                SsoUtil.WriteDiagnosticTrace(string.Format("spCommonPage.cs: checkSession() Request.HttpMethod={0} is INVALID. Cannot send back SAML2 response.", Request.HttpMethod));
            }

            // get the domain
            string domain = RouteHelper.GetDomainParameter(Request, this.Page.RouteData);
            // The route value takes priority; the "d" query parameter is only a fallback when
            // routing supplies no domain.
            if (string.IsNullOrEmpty(domain))
            {
                domain = Request.QueryString["d"];
            }

            // The domain code is passed on to the login page as "d" so it can show the matching
            // partner's login.
            if (string.IsNullOrEmpty(domain) == false)
            {
                SsoUtil.WriteDiagnosticTrace(string.Format("spCommonPage.cs: checkSession() domain parameter={0}", domain));
                
                // check client device
                if (Request.Browser.IsMobileDevice)
                {
                    SsoUtil.WriteDiagnosticTrace(string.Format("spCommonPage.cs: checkSession() mobile device"));
                    // Passing true ends the response by throwing ThreadAbortException, so nothing
                    // after this call runs for the request.
                    Response.Redirect("~/mobile/SSOLogin.aspx?d=" + domain, true);
                }
                else
                {
                    SsoUtil.WriteDiagnosticTrace(string.Format("spCommonPage.cs: checkSession() NOT mobile device"));
                    SsoUtil.WriteDiagnosticTrace(string.Format("spCommonPage.cs: checkSession() Setting: Session[\"ReturnURL\"]={0}", Session["ReturnURL"]));
                    SsoUtil.WriteDiagnosticTrace(string.Format("spCommonPage.cs: checkSession() Setting: Session[\"SAMLRequest\"]={0}", Session["SAMLRequest"]));

                    SsoUtil.WriteDiagnosticTrace("spCommonPage.cs: Redirecting: ~/SSOLogin.aspx?d=" + domain);
                    // Desktop clients with a domain code get the desktop login page; ReturnURL and
                    // SAMLRequest, traced just above, wait in Session for after login.
                    Response.Redirect("~/SSOLogin.aspx?d=" + domain, true);
                }

            }
            else
            {
                // Without a domain code the login page opens with no "d" parameter and must find
                // the partner some other way.
                SsoUtil.WriteDiagnosticTrace(string.Format("spCommonPage.cs: checkSession() NO domain querystring found"));
                // check client device
                if (Request.Browser.IsMobileDevice)
                {
                    SsoUtil.WriteDiagnosticTrace(string.Format("spCommonPage.cs: mobile device"));
                    Response.Redirect("~/mobile/SSOLogin.aspx", true);
                }
                else
                {
                    Response.Redirect("~/SSOLogin.aspx", true);
                }
            }
            SsoUtil.WriteDiagnosticTrace(string.Format("spCommonPage.cs: checkSession() EXIT - Session[\"SAMLRequest\"]={0}", Session["SAMLRequest"]));
        }

        public IpAddressData GetIpAddressData()
        {
            // Asks the IP utility for the caller's address on every call; nothing is cached on the
            // page.
            return SyleLioIpAddressUtility.GetIPAddress(this.Context);
        }


        /// <summary>
        /// This terminates the user database session
        /// </summary>
        protected void EndSesssion()
        {
            // Clear the session
            Session[spSession.SESSION_CONST] = null;
        }

        public string AppendIpAddress(string sErrorMsg)
        {
            // Adds the caller address in brackets and a closing period, for example "Login failed"
            // becomes "Login failed[" + address + "].", with no space before the bracket.
            return sErrorMsg + "[" + GetCallingIpAddress() + "].";
        }

        public string AppendIdentityProviderType(string sMsg)
        {
            // Chooses one of two bracketed tags, depending only on whether
            // Session["EamAuthContext"] is set; each tag ends with a space so the next text
            // follows directly.
            string idProviderType = (Session["EamAuthContext"] != null ?
                    "[EntraId] " :
                    "[SAML2] "
                );
            return sMsg + idProviderType;
        }
        /// <summary>
        /// get the caller's IP address
        /// </summary>
        /// <returns>IP address as string</returns>
        public string GetCallingIpAddress()
        {
            // Text form of the same IpAddressData object returned by GetIpAddressData;
            // CheckSession compares it with the address saved in the session.
            return SyleLioIpAddressUtility.GetIPAddress(this.Context).ToString();
        }

        /// <summary>
        /// Get a system message, with some messages taken from the application settings
        /// </summary>
        /// <returns>the message text</returns>
        public String GetSystemMessage(string sMessageName)
        {
            // Any exception in the special cases, including a null message name, is swallowed, and
            // the lookup falls through to the message utility at the end.
            try
            {
                // For this key an empty or unset product-name setting falls through to the
                // standard message table instead of returning nothing.
                if (sMessageName.Equals("frmTitleIdentityProviderPrefix"))
                {
                    string titlePrefix = System.Configuration.ConfigurationManager.AppSettings["Support.HelpProductName"];
                    if (!titlePrefix.IsNullOrEmpty())
                    {
                        // The configured name is HTML-encoded because it comes from settings and
                        // is placed into page markup.
                        return HttpUtility.HtmlEncode(titlePrefix);
                    }
                }
                else if (sMessageName.Equals("frmCopyright"))
                {
                    string copyright = System.Configuration.ConfigurationManager.AppSettings["Support.HideCopyright"];
                    if (copyright.IsNullOrEmpty() == true)
                    {
                        return string.Format("&copy; 1999-{0} Contoso Identity Corp.  All rights reserved.", DateTime.Now.Year);
                    }
                    else
                    {
                        if (copyright.ToUpper().Equals("TRUE") == true)
                        {
                            return HttpUtility.HtmlEncode("");
                        }
                    }

                    return string.Format("&copy; 1999-{0} Contoso Identity Corp.  All rights reserved.", DateTime.Now.Year);
                }
                else if (sMessageName.Equals("frmPageTitleIcon"))
                {
                    string result = System.Configuration.ConfigurationManager.AppSettings["Support.PageTitleIcon"];
                    // The configured icon address is returned as written, without encoding; an
                    // unset value falls back to the fixed icon address below.
                    if (!result.IsNullOrEmpty())
                    {
                        return result;
                    }
                    else
                    {
                        return "https://www.identity-vendor.example/favicon.ico";
                    }
                }
            }
            catch { }
            // Every other message name, and any special case without a configured value, is looked
            // up in the shared message table.
            return SyleLioMessageUtility.GetSystemMessage(sMessageName);
        }

        /// <summary>
        /// Set the OTPVerifed state (in the Session object)
        /// </summary>
        /// <param name="state">The state you wish to set the OTPVerfied flag to</param>
        /// <returns></returns>
        public bool SetOtpValidated(bool state)
        {
            // Returns false and changes nothing when no session object is stored; otherwise sets
            // the flag on the stored object and refreshes MOspSession to point to it.
            if (Session[spSession.SESSION_CONST] != null)
            {
                this.MOspSession = (spSession)Session[spSession.SESSION_CONST];
                this.MOspSession.OtpValidated = state;
                return true;
            }
            return false;
        }

        public void WriteAuditRecord(TablePartnerUser partnerUser, int errorCode, AuditSeverity severity, int auditAction, String msg, String requestData = "")
        {
            // -1 is passed for both the partner and user IDs when no user is known, for example
            // when auditing a failed login.
            int pid = -1;
            int uid = -1;
            if (partnerUser != null)
            {
                pid = partnerUser.PartnerId;
                uid = partnerUser.Id;
            }
            // Audit failures are caught and their text kept in MLastError, so a broken audit store
            // never interrupts the page that is logging.
            try
            {
                // The integer action and result codes are mapped to their audit types with Find
                // before writing; the record type and source name are fixed for every record.
                AuditService.WriteAuditRecord(AuditAction.Find(auditAction),
                                              AuditResultCode.Find(errorCode),
                                              severity,
                                              AuditType.SyleLioGeneric,
                                              msg,
                                              pid,
                                              uid,
                                              this.GetIpAddressData(),
                                              "Contoso Identity SAML2 IdP",
                                              requestData);
            }
            catch (Exception ex)
            {
                MLastError = ex.ToString();
            }
        }

        /// <summary>
        /// Overload for callers that have only the numeric partner and user IDs; it behaves like
        /// the one above and keeps failures in MLastError the same way.
        /// </summary>
        public void WriteAuditRecord(int partnerId, int partnerUserId, int errorCode, AuditSeverity severity, int auditAction, String msg, String requestData = "")
        {
            try
            {
                // Uses the same fixed audit type, source name and caller IP lookup as the
                // user-based overload, so both produce records of the same shape.
                AuditService.WriteAuditRecord(AuditAction.Find(auditAction),
                                              AuditResultCode.Find(errorCode),
                                              severity,
                                              AuditType.SyleLioGeneric,
                                              msg,
                                              partnerId,
                                              partnerUserId,
                                              this.GetIpAddressData(),
                                              "Contoso Identity SAML2 IdP",
                                              requestData);

            }
            catch (Exception ex)
            {
                // Only the last failure is kept; a later failing write replaces the earlier text.
                MLastError = ex.ToString();
            }
        }
    }
}
