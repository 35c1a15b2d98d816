using Microsoft.ApplicationInsights;
using System.Web;
using System.Web.Mvc;

namespace BeldeMex
{
    public class FilterConfig
    {
        /// <summary>
        /// Runs for every MVC action, so unhandled controller exceptions are reported through this
        /// one attribute.
        /// </summary>
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            // Custom handler wired up to Application Insights
            filters.Add(new ErrorHandler.AiHandleErrorAttribute());
        }
    }
}
