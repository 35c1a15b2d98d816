using System;
using System.Net;
using System.Web.Mvc;
using System.Web.Routing;
using EO.Web;
using QuariVo;
using Logging = BellaFen.Logging;

namespace BellaFen
{
    /// <summary>
    /// Application lifetime hooks; Application_Start sets process-wide protocol, route and license
    /// state before any request is served.
    /// </summary>
    public class Global : System.Web.HttpApplication
    {
        void Application_Start(object sender, EventArgs e)
        {
            MvcHandler.DisableMvcResponseHeader = true; // remove the MVC added Header
            
            // Outbound connections, including the authentication server REST calls, negotiate only
            // TLS 1.2 or 1.3; a server offering only older protocols will fail the handshake.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12
                                                   | SecurityProtocolType.Tls13;

            try
            {
                Logging.WriteAuditRecord(String.Empty, 8888, 1,
                    "Global.as.aspx - Application_Start() - RegisterFido2Routes()");
                try
                {
                    // Route registration runs before licensing, so a failure here stops startup
                    // before the license is added.
                    RegisterFido2Routes(RouteTable.Routes);
                }
                catch (Exception fidoEx)
                {
                    string msg = "Global.as.aspx - Application_Start() - RegisteringFido2Routes() ERROR=" + fidoEx.Message;
                    Logging.WriteAuditRecord(String.Empty, 8888, 4, msg);
                    // The message is logged at severity 4 before rethrowing, so the trace file
                    // records the cause even though the outer catch wraps it again.
                    throw new Exception(msg);
                }
            }
            catch (Exception x)
            {
                throw new Exception("Global.as.aspx - RegisterFido2Routes FAILURE. " + x.Message);
            }


            try
            {
                Runtime.AddLicense("YOUR-EO-LICENSE-KEY");
            }
            catch (Exception)
            {
                throw new Exception("EO Runtime.AddLicense() FAILURE");
            }
        }

        protected void RegisterFido2Routes(RouteCollection routes)
        {
            // Both URL segments are required; a request to api/fido/v2 with fewer segments does
            // not match this route.
            routes.MapPageRoute("fido2", "api/fido/v2/{requestType}/{requestSubType}",
                "~/server/serverfido2.aspx");
        }

        void Application_End(object sender, EventArgs e)
        {
            //  Code that runs on application shutdown

        }

        void Application_Error(object sender, EventArgs e)
        {
            // Code that runs when an unhandled error occurs

        }

        void Session_Start(object sender, EventArgs e)
        {
            // Code that runs when a new session is started

        }

        void Session_End(object sender, EventArgs e)
        {
            // Code that runs when a session ends. 
            // Note: The Session_End event is raised only when the sessionstate mode
            // is set to InProc in the Web.config file. If session mode is set to StateServer 
            // or SQLServer, the event is not raised.

        }

    }
}
