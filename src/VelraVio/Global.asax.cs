using SyleLioClassLib.Utility;
using System;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Routing;
using SoltaVex.Logger;
using SyleLioClassLib.Services.LicenseMonitor;
using SyleLioClassLib.Services.Audit;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;
using SyleLioClassLib;
using System.Linq;

namespace VelraVio
{
  public class Global : HttpApplication
  {
    private static readonly SPLog Log = new SPLog();
    private static Timer _licenseMonitorTimer;

    /// <summary>
    /// Both the form with a trailing slash and the form without it are mapped, because page routes
    /// treat them as different URLs.
    /// </summary>
    protected void RegisterLegacyRestApiRoute(RouteCollection routes)
    {
      //"/api/mfa/v1"  -->  "/AuthServer/REST/OATH/OATHServer.aspx"
      routes.MapPageRoute("legacy", "api/mfa/v1", "~/AuthServer/REST/OATH/OATHServer.aspx", false);
      routes.MapPageRoute("legacy-slash", "api/mfa/v1/", "~/AuthServer/REST/OATH/OATHServer.aspx", false);
    }

    protected void RegisterApiServerRoutes(RouteCollection routes)
    {
        // Only controller names matching the configured pattern reach the proxy. Anything after
        // them is caught by {*path}.
        routes.MapPageRoute("apiseverproxy", "api/{controller}/{*path}", "~/server/apiproxy.aspx", false,
            null,
            new RouteValueDictionary
            {
                { "controller", SyleLioConfiguration.ApiServerProxyRegex }
            });
    }

    protected void Application_Start(object sender, EventArgs e)
    {
       // The value is process-wide, so it is set before routes or timers make outbound calls.
       try
        {
            /// Enforce TLS 1.2 or TLS 1.3 communication with the SP Server. This commands needs to be executed at the start of the ASP.Net application in the Admin site AND the Auth site.
            /// .NET defaults to TLS 1.0 and 3000 clients connecting to the SP Server with TLS 1.1 or higher.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
        }
        catch (Exception exception)
        {
            // Rethrowing from Application_Start stops the app from starting with only part of its
            // setup done.
            throw new Exception("ServicePointManager.SecurityProtocol FAILURE: " + exception.Message);
        }

        try
        {
            RegisterLegacyRestApiRoute(RouteTable.Routes);
        }
        catch (Exception exception)
        {
            throw new Exception("RegisterLegacyRestApiRoute() FAILURE: " + exception.Message);
        }

        try
        {
            RegisterApiServerRoutes(RouteTable.Routes);
        }
        catch (Exception exception)
        {
            throw new Exception("RegisterApiServerRoutes() FAILURE: " + exception.Message);
        }

        try
        { 
          EO.Web.Runtime.AddLicense(
              "YOUR-EO-WEB-LICENSE-KEY");
        }
        catch (Exception exception)
        {
            throw new Exception("EO.Web.Runtime.AddLicense() FAILURE: " + exception.Message);
        }

        // Initialize license monitor timer only if enabled
        if (SyleLioConfiguration.EnableAutoLicenseExpiration)
        {
            try
            {
                Log.TraceWithPath("global_asax_cs", "none", "License Monitor Initialization Starting");
                InitializeLicenseMonitor();
            }
            catch (Exception exception)
            {
                Log.TraceWithPath("global_asax_cs", "none", "License Monitor Initialization FAILED: {0}", exception.Message);
            }
        }
        else
        {
            Log.TraceWithPath("global_asax_cs", "none", "License Monitor Initialization disabled");
        }
    }

    /// <summary>
    /// Triggers an immediate license monitor check.
    /// Called by SPLicense.aspx after user applies a new license.
    /// </summary>
    public static void TriggerLicenseMonitorNow()
    {
        // The instance is captured on the request thread, because HttpContext.Current is null
        // inside the pool thread.
        var app = System.Web.HttpContext.Current?.ApplicationInstance as Global;
        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
        {
            app?.LicenseMonitorCallback(null);
        });
    }

    /// <summary>
    /// Initializes the license monitor to run once daily at 8am.
    /// Calculates the delay until the next 8am and sets up the timer.
    /// </summary>
    private void InitializeLicenseMonitor()
    {
        // Calculate delay until next 8:00 AM
        DateTime now = DateTime.Now;
        // Uses local server time. Once the hour is 8 or later, the run moves to the next day. For
        // example, 09:15 is due in 22h45m.
        DateTime next8AM = new DateTime(now.Year, now.Month, now.Day, 8, 0, 0);

        // If current time is after 8am, schedule for next day
        if (now.Hour >= 8)
        {
            next8AM = next8AM.AddDays(1);
        }

        TimeSpan delayUntilNext8AM = next8AM - now;
        // The 24-hour period keeps the same clock time except across a daylight-saving change,
        // when the run shifts by an hour.
        TimeSpan dailyInterval = TimeSpan.FromHours(24);

        Log.TraceWithPath("global_asax_cs", "none",
            "Initializing License Monitor. First run at {0} (in {1:hh\\:mm} hours)",
            next8AM.ToString("yyyy-MM-dd HH:mm:ss"), delayUntilNext8AM);

        // Create timer that fires at 8am and then every 24 hours
        _licenseMonitorTimer = new Timer(
            callback: LicenseMonitorCallback,
            state: null,
            dueTime: delayUntilNext8AM,
            period: dailyInterval);
    }

    /// <summary>
    /// Timer callback method that executes license monitoring logic.
    /// </summary>
    /// <param name="state">Timer state (not used)</param>
    private void LicenseMonitorCallback(object state)
    {
        // Runs on a timer or pool thread with no HttpContext, so every failure is caught and
        // logged, because an exception here would crash the process.
        Connection connection = new Connection();

        try
        {
            Log.TraceWithPath("global_asax_cs", "none", "License Monitor: Starting check...");

            // Create database connection
            if (!connection.Connect())
            {
                Log.TraceWithPath("global_asax_cs", "none", "License Monitor: Database connection failed - {0}", connection.GetLastError());
                return;
            }

            // Open connection for transaction support
            connection.OpenConnection();

            // Execute license monitoring service
            LicenseMonitorService monitorService = new LicenseMonitorService();
            string resultMessage;
            bool success = monitorService.CheckAndNotifyLicenseExpiration(connection, out resultMessage);

            if (success)
            {
                Log.TraceWithPath("global_asax_cs", "none", "License Monitor: {0}", resultMessage);
            }
            else
            {
                Log.TraceWithPath("global_asax_cs", "none", "License Monitor: Check failed - {0}", resultMessage);
            }
        }
        catch (Exception ex)
        {
            Log.TraceWithPath("global_asax_cs", "none", "License Monitor: Exception - {0}", ex.Message);

            // Write audit record for monitoring failure
            try
            {
                // Partner id -1 marks a system record. Its own failure is swallowed so that it
                // cannot escape the callback.
                AuditService.WriteAuditRecord(
                    AuditAction.Trace,
                    AuditResultCode.SystemTrace,
                    AuditSeverity.Error,
                    AuditType.System,
                    $"License Monitor error: {ex.Message}",
                    -1);
            }
            catch
            {
                // Fail silently for audit logging
            }
        }
        finally
        {
            connection.CloseConnection();
        }
    }

    protected void Session_Start(object sender, EventArgs e)
    {}

    protected void Application_BeginRequest(object sender, EventArgs e)
    {
        string routeInfo = $"[Route Debug] URL: {Request.Url} | IsLocal: {Request.IsLocal} | Path: {Request.Path} | AppPath: {Request.ApplicationPath}";
        Log.TraceWithPath("global_asax_cs", "none", "Application_BeginRequest | {0}", routeInfo);

        var routeData = RouteTable.Routes.GetRouteData(new HttpContextWrapper(Context));
        if (routeData != null)
        {
            var route = routeData.Route as Route;
            var url = route?.Url ?? "unknown";
            var physicalFile = "unknown";
            if (route?.RouteHandler is PageRouteHandler pageHandler)
            {
                physicalFile = pageHandler.VirtualPath;
            }
            var routeValues = string.Join(", ", routeData.Values.Select(kv => $"{kv.Key}={kv.Value}"));

            routeInfo = $"[Route Debug] Matched Route URL: '{url}' | PhysicalFile: '{physicalFile}' | RouteValues: [{routeValues}]";
        }
        else
        {
            routeInfo = "[Route Debug] RouteData: NULL - No route matched!";
        }

        Log.TraceWithPath("global_asax_cs", "none", "Application_BeginRequest | {0}", routeInfo);

        // DO NOT redirect if we are on the server itself.
        if (Request.IsLocal)
            return;

        // Check the url scheme in case there are 2 or more redirects.
        switch (Request.Url.Scheme)
        {
            case "https":
                break;

            case "http":

                /// 'SyleLioLic.txt' File Values:
                /// 1) GO Live     - off-prem - convert http to https = TRUE
                /// 2) DEVELOPMENT - off-prem - convert http to https = FALSE
                /// 
                /// 'D_NET_ACP.config' File values:
                /// 1) GO Live     - ONPrem     - AllowHttp = FALSE (Force https)
                /// 2) DEVELOPMENT - ONPrem     - AllowHttp = TRUE  (allow http)
                /// 
                /// 
                /// Here we determine if we are Asking the POST Server to redirect http to https
                /// The Default is ASK FOR REDIRECT unless 'DEVELOPMENT' option are found in 'SyleLioLic.txt' or 'D_NET_ACP.config'
                ///
                MfaServerLicense license = WebUtil.GetLicenseFile();

                // Redirect is the default. A license parse error hands the choice to
                // IsCloudDeployment, and an AllowHttp value of TRUE or FALSE overrides both. Any
                // other value leaves the choice unchanged.
                bool bAskForRedirect = true;
                
                if (!license.LastError.IsNullOrEmpty())  // parse issues? use config AllowHttp flag setting (for backward compatibility)
                    bAskForRedirect = license.IsCloudDeployment;

                var allowHttp = SyleLioConfiguration.AllowHttp;
                if (!allowHttp.IsNullOrEmpty())
                {
                    if (allowHttp.Equals("TRUE", System.StringComparison.OrdinalIgnoreCase))
                        bAskForRedirect = false;
                    else if (allowHttp.Equals("FALSE", System.StringComparison.OrdinalIgnoreCase))
                        bAskForRedirect = true;
                }

                // if they are NOT asking for redirect to https - then get out of dodge
                if (!bAskForRedirect)
                    return;

                // Ask the Client to redirect from http to https 
                string httpsUrl = "https://" + Request.Url.Host + Request.Url.PathAndQuery;
                // Sets the status and Location, then completes the request so the pipeline skips
                // the handler.
                Response.Status = "301 Moved Permanently";
                Response.AddHeader("Location", httpsUrl);
                Context.ApplicationInstance.CompleteRequest();
                break;

            default:
                break;
        }

    }

    protected void Application_AuthenticateRequest(object sender, EventArgs e)
    { }

    protected void Application_Error(object sender, EventArgs e)
    {
        var ex = Server.GetLastError();
        if (ex != null)
        {
            string errorDetail = $"[Application_Error] URL: {Request.Url} | Error: {ex.GetType().Name}: {ex.Message}";
            if (ex.InnerException != null)
            {
                errorDetail += $" | Inner: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}";
            }
            Log.TraceWithPath("global_asax_cs", "none", "Application_Error | {0}", errorDetail);
        }
    }

    protected void Session_End(object sender, EventArgs e)
    {
        // The session can be null when the session ended with no admin login stored. In that case
        // nothing is audited.
        spSession m_ospSession = (spSession)Session[spSession.SESSION_CONST];

        if (m_ospSession == null)
            return;

        // Session_End can run with no request, for example with the in-process state provider.
        // Context may then be null here.
        IpAddressData ipAddressData = SyleLioIpAddressUtility.GetIPAddress(Context);

        AuditService.WriteAuditRecord(AuditAction.AdminLogoff, AuditResultCode.Success, AuditSeverity.Informational, AuditType.System,
            "User was logged off by the system. Session time out.",
            m_ospSession.CurrentUser.PartnerId,
            m_ospSession.CurrentUser.Id,
            ipAddressData,
            null, null);
    }

    protected void Application_End(object sender, EventArgs e)
    {
      // Dispose license monitor timer
      if (_licenseMonitorTimer != null)
      {
          _licenseMonitorTimer.Dispose();
          _licenseMonitorTimer = null;
          Log.TraceWithPath("global_asax_cs", "none", "License Monitor: Timer disposed on application shutdown");
      }
    }
  }
}
