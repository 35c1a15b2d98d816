/*
 * Configures the web application at startup and records its lifetime events. Application_Start
 * limits outbound TLS versions, then registers the FIDO, SSO, EAM and OIDC page routes in that
 * order, each in its own guard so a failure aborts startup with a labelled exception, and then
 * initializes two caches. Unhandled errors are traced and written as an audit row. A session that
 * still holds an spSession object when it ends produces a logoff audit record.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.Security;
using System.Web.Routing;
using System.Net.Http;
using SyleLioClassLib.Constants;


namespace BeldeMex
{
    public class Global : HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            SsoUtil.WriteDiagnosticTrace("Global.asax - Application_Start()");
            try
            {
                SsoUtil.WriteDiagnosticTrace("Global.asax - Application_Start() - Setting Tls1.2 | 1.3");
                // The flags replace any protocol list set earlier, so outbound connections made
                // through ServicePointManager may use only TLS 1.2 or 1.3.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
            }
            catch (Exception)
            {
                // The original exception and its message are dropped, and only this fixed text
                // reaches the caller. Throwing out of Application_Start stops the application from
                // starting.
                throw new Exception("Global.asax - ServicePointManager.SecurityProtocol FAILURE");
            }

            // Each route group has its own try, so the rethrown message names the group that
            // failed and appends the cause's message.
            try
            {
                SsoUtil.WriteDiagnosticTrace("Global.asax - Application_Start() - RegisterFido2Routes()");
                RegisterFido2Routes(RouteTable.Routes);
            }
            catch (Exception aexc)
            {
                throw new Exception("Global.asax - RegisterFido2Routes FAILURE. " + aexc.Message);
            }

            try
            {
                SsoUtil.WriteDiagnosticTrace("Global.asax - Application_Start() - RegisterSsoRoutes()");
                RegisterSsoRoutes(RouteTable.Routes);
            }
            catch (Exception aexc)
            {
                throw new Exception("Global.asax - RegisterSsoRoutes FAILURE. " + aexc.Message);
            }

            try
            {
                SsoUtil.WriteDiagnosticTrace("Global.asax - Application_Start() - RegisterEamRoutes()");
                RegisterEamRoutes(RouteTable.Routes);
            }
            catch (Exception aexc)
            {
                throw new Exception("Global.asax - RegisterEamRoutes FAILURE. " + aexc.Message);
            }

            try
            {
                SsoUtil.WriteDiagnosticTrace("Global.asax - Application_Start() - RegisterOidcRoutes()");
                RegisterOidcRoutes(RouteTable.Routes);
            }
            catch (Exception aexc)
            {
                throw new Exception("Global.asax - RegisterOidcRoutes FAILURE. " + aexc.Message);
            }

            EO.Web.Runtime.AddLicense("YOUR_EO_WEB_LICENSE_KEY");

            // The SAML request-ID cache traces through the site's diagnostic trace
            SamlRequestIdCacheInitializer.Initialize();

            // So does the OIDC session cache
            OidcSessionCacheInitializer.Initialize();
        }

        protected void RegisterFido2Routes(RouteCollection routes)
        {
            // No defaults are given, so both segments are required. A URL such as
            // api/fido/v2/register without a subtype does not match this route.
            routes.MapPageRoute("fido2",
               "api/fido/v2/{requestType}/{requestSubType}",
               "~/server/serverfido2.aspx");
        }

        protected void RegisterSsoRoutes(RouteCollection routes)
        {
            // The empty default for domain lets a bare login path match as well, with domain set
            // to an empty string. The false argument turns off the URL authorization check on the
            // physical page path.
            routes.MapPageRoute("sso-login",
               "login/{domain}",
               "~/SAML/SSOService.aspx",
                false,
               new RouteValueDictionary() { { "domain", "" }
               });

            // A second prefix for the same page as sso-login, with the same empty domain default.
            routes.MapPageRoute("sso-logon-legacy",
               "logon/{domain}",
               "~/SAML/SSOService.aspx",
                false,
               new RouteValueDictionary() { { "domain", "" }
               });

            // The pattern has no parameters, so null defaults are enough, and only the exact path
            // logoff matches.
            routes.MapPageRoute("sso-logoff",
               "logoff",
               "~/SAML/SLOService.aspx", 
                false, 
                null);

            routes.MapPageRoute("sso-meta",
              "meta/{domain}",
              "~/Meta.aspx",
               false,
              new RouteValueDictionary() { { "domain", "" }
              });

            routes.MapPageRoute("sso-app",
               "a/{domain}",
               "~/default.aspx",
                false,
               new RouteValueDictionary() { { "domain", "" }
               });
            
            SsoUtil.WriteDiagnosticTrace("Global.asax - RegisterSsoRoutes() - SSO routes registered successfully");
        }

        protected void RegisterEamRoutes(RouteCollection routes)
        {
            // The domain segment sits between fixed segments here, unlike the SSO patterns where
            // it comes last.
            routes.MapPageRoute("eam-discovery",
               "eam/{domain}/.well-known/openid-configuration",
               "~/Eam/EamDiscovery.aspx",
                false,
               new RouteValueDictionary() { { "domain", "" }
               });

            routes.MapPageRoute("eam-jwks",
               "eam/{domain}/jwks",
               "~/Eam/EamJwks.aspx",
                false,
               new RouteValueDictionary() { { "domain", "" }
               });

            routes.MapPageRoute("eam-authorize",
               "eam/{domain}/authorize",
               "~/Eam/EamAuthorize.aspx",
                false,
               new RouteValueDictionary() { { "domain", "" }
               });
            
            SsoUtil.WriteDiagnosticTrace("Global.asax - RegisterEamRoutes() - EAM routes registered successfully");
        }

        /// <summary>
        /// The OpenID Connect provider's endpoints under the issuer /oidc/{domain}, as OidcEndpointHelper
        /// advertises them (the end-session endpoint has no page).
        /// </summary>
        protected void RegisterOidcRoutes(RouteCollection routes)
        {
            routes.MapPageRoute("oidc-discovery",
               "oidc/{domain}/.well-known/openid-configuration",
               "~/Oidc/OidcDiscovery.aspx",
                false,
               new RouteValueDictionary() { { "domain", "" }
               });

            routes.MapPageRoute("oidc-authorize",
               "oidc/{domain}/authorize",
               "~/Oidc/OidcAuthorize.aspx",
                false,
               new RouteValueDictionary() { { "domain", "" }
               });

            routes.MapPageRoute("oidc-token",
               "oidc/{domain}/token",
               "~/Oidc/OidcToken.aspx",
                false,
               new RouteValueDictionary() { { "domain", "" }
               });

            routes.MapPageRoute("oidc-userinfo",
               "oidc/{domain}/userinfo",
               "~/Oidc/OidcUserInfo.aspx",
                false,
               new RouteValueDictionary() { { "domain", "" }
               });

            routes.MapPageRoute("oidc-jwks",
               "oidc/{domain}/jwks",
               "~/Oidc/OidcJwks.aspx",
                false,
               new RouteValueDictionary() { { "domain", "" }
               });

            SsoUtil.WriteDiagnosticTrace("Global.asax - RegisterOidcRoutes() - OIDC routes registered successfully");
        }


        protected void Session_Start(object sender, EventArgs e)
        {
            SsoUtil.WriteDiagnosticTrace("Global.asax - Session_Start()");
        }

        protected void Application_BeginRequest(Object sender, EventArgs e)
        {
            //NOT using...
        }


        protected void Application_AuthenticateRequest(Object sender, EventArgs e)
        {
            //NOT using...
        }

        /// <summary>
        /// Global.asax handler for unhandled application exceptions
        /// that escape the page lifecycle.
        /// </summary>
        protected void Application_Error(Object sender, EventArgs e)
        {
            // Everything is wrapped so that a failure while logging, such as an audit write error,
            // is swallowed rather than raising a second error from the error handler.
            try
            {
                // The error is read but not cleared, so ASP.NET's normal error response still
                // follows this handler.
                Exception caught = Server?.GetLastError();
                // Page failures arrive wrapped in HttpUnhandledException. Unwrapping records the
                // real exception, for example a NullReferenceException instead of the wrapper.
                if (caught is HttpUnhandledException un && un.InnerException != null)
                    caught = un.InnerException;

                // Nothing is traced or audited when there is no pending error.
                if (caught == null)
                    return;

                string rawUrl;
                // Unvalidated reads the URL without request validation, so a URL that caused a
                // validation error can still be logged. A null or a failure falls back to
                // "unknown".
                try { rawUrl = Context?.Request?.Unvalidated?.RawUrl ?? Context?.Request?.RawUrl ?? "unknown"; }
                catch { rawUrl = "unknown"; }

                string exceptionSummary = $"Unhandled application error at '{rawUrl}': {caught.GetType().Name}: {caught.Message}";
                // The trace gets the full stack trace, while the audit row below gets only the
                // one-line summary.
                SsoUtil.WriteDiagnosticTrace(
                   "Global.asax - Application_Error(): " + exceptionSummary + Environment.NewLine + caught.StackTrace);

                // Audit row — best-effort, independent of any specific page/MOspSession state.
                SyleLioClassLib.Models.IpAddressData ipData = null;
                // The IP lookup may fail on a broken request. ipData then stays null, and the
                // audit row is written without it.
                try { ipData = SyleLioClassLib.Utility.SyleLioIpAddressUtility.GetIPAddress(Context); }
                catch { }

                // Partner and user are passed as null because no session state is read here. The
                // request path goes in the last argument.
                SyleLioClassLib.Services.Audit.AuditService.WriteAuditRecord(
                        SyleLioClassLib.Constants.AuditAction.IdentityProviderLogin,
                        SyleLioClassLib.Constants.AuditResultCode.SSOInternalError,
                        SyleLioClassLib.Constants.AuditSeverity.Error,
                        SyleLioClassLib.Constants.AuditType.System,
                        exceptionSummary,
                        null,
                        null,
                        ipData,
                        null,
                        "Path=" + rawUrl);
            }
            catch
            {
                //defensive objective: never let the error-capture path take the world down.
            }
        }

        protected void Session_End(Object sender, EventArgs e)
        {
            SyleLioClassLib.Models.spSession    session = (SyleLioClassLib.Models.spSession)Session[SyleLioClassLib.Models.spSession.SESSION_CONST];
            // Sessions that never stored login state end silently, and even the diagnostic trace
            // below is skipped.
            if (session == null)
            {
                return;
            }
            SyleLioClassLib.Models.IpAddressData ipData = SyleLioClassLib.Utility.SyleLioIpAddressUtility.GetIPAddress(Context);
            // Recorded as a successful logoff for the stored session's partner and user, so a
            // timed-out session appears in the audit as a system logoff.
            SyleLioClassLib.Services.Audit.AuditService.WriteAuditRecord(
                AuditAction.IdentityProviderLogoff,
                SyleLioClassLib.Constants.AuditResultCode.Success,
                SyleLioClassLib.Constants.AuditSeverity.Information,
                SyleLioClassLib.Constants.AuditType.Auth,
                "User was logged off by the system. Session time out.",
                  session.CurrentUser.PartnerId,
                  session.CurrentUser.Id,
                  ipData);
            SsoUtil.WriteDiagnosticTrace("Global.asax - Session_End()");
        }

        protected void Application_End(Object sender, EventArgs e)
        {
            SsoUtil.WriteDiagnosticTrace("Global.asax - Application_End()");
        }
    }
}
