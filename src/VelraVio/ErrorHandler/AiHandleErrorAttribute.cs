/*
 * An MVC exception filter that reports an action's unhandled exception to Application Insights,
 * then passes the same context to the standard HandleErrorAttribute so its usual error handling
 * still runs.
 */
using System;
using System.Web;
using System.Web.Mvc;
using Microsoft.ApplicationInsights;


namespace VelraVio.ErrorHandler
{
    /// <summary>
    /// Helps log exceptions to AI
    /// https://github.com/Microsoft/ApplicationInsights-Home/blob/master/DotNetClientLibraries/LogExAiAttribute.cs
    /// </summary>
    [AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
    //param for Application insights sample: https://github.com/Microsoft/ApplicationInsights-dotnet/blob/9e13d82bcb3f35a0a8a7bf851623d18405157bf7/Local/MyWebSite/MyWebSite/HandleExceptionWithAi.cs
    public class AiHandleErrorAttribute:  HandleErrorAttribute
    {
        public override void OnException(ExceptionContext filterContext)
        {
            // Tracking needs a context, an HTTP context and an exception, and happens only when
            // custom errors are enabled.
            if (filterContext != null && filterContext.HttpContext != null && filterContext.Exception != null && filterContext.HttpContext.IsCustomErrorEnabled)
            {
                var ai = new TelemetryClient();
                ai.TrackException(filterContext.Exception);
            }
            // Called whether or not tracking ran.
            base.OnException(filterContext);
        }
    }
}
