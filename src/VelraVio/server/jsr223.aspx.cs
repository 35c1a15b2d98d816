/*
 * Runs a heartbeat check for each request to this page by passing the HTTP context to
 * HealthMonitor. A static logger sends each message as an information-level system trace record
 * through AuditService, and the static constructor turns tracing on before the first request is
 * handled.
 */
using System;
using VelraVio;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Services.Audit;
using SyleLioClassLib.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Dynamic;
using System.Web.UI;

namespace VelraVio.server
{
    public class HealthCheck : System.Web.UI.Page
    {
        /// <summary>
        /// The callback writes each message it receives as a Trace audit record with SystemTrace
        /// result and Information severity.
        /// </summary>
        static private readonly SoltaVex.Logger.SPLog _log = new SoltaVex.Logger.SPLog( (string errorMessage) =>
        {
            SyleLioClassLib.Services.Audit.AuditService.WriteAuditRecord(SyleLioClassLib.Constants.AuditAction.Trace, SyleLioClassLib.Constants.AuditResultCode.SystemTrace, 
                SyleLioClassLib.Constants.AuditSeverity.Information, SyleLioClassLib.Constants.AuditType.System, errorMessage);
        });

        static HealthCheck()
        {
            // Runs once per application domain, before the first use of the class.
            _log.TraceOn = true;
        }
        /// <summary>
        /// Main Entry into this class
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Page_Load(object sender, EventArgs e)
        {
            ProcessRequest();
        }

        private void ProcessRequest()
        {
            SyleLioClassLib.Monitor.HealthMonitor.CheckHeartBeat(Context);
        }


    }
}
