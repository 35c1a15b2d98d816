using System;
using System.Web.Mvc;
using Microsoft.ApplicationInsights;

namespace BeldeMex.ErrorHandler
{
    /// <summary>
    /// A HandleErrorAttribute wrapper for Application Insights    
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
    public class AiHandleErrorAttribute : HandleErrorAttribute
    {
        /// <summary>
        /// Reports MVC exceptions to Application Insights, then lets the base filter build the
        /// error result.
        /// </summary>
        public override void OnException(ExceptionContext filterContext)
        {
            if (filterContext != null && 
                filterContext.HttpContext != null && 
                filterContext.Exception != null)
            {
                //If customError is Off, then AI HTTPModule will report the exception
                if (filterContext.HttpContext.IsCustomErrorEnabled)
                {
                    // A new client per exception uses the default telemetry configuration.
                    var ai = new TelemetryClient();                    
                    ai.TrackException(filterContext.Exception);
                }
            }

            base.OnException(filterContext);
        }
    }
}
