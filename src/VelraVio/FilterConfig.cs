/*
 * Registers the error-handling attribute as a global MVC filter, so it wraps every controller
 * action in the application.
 */
using System.Web;
using System.Web.Mvc;

namespace VelraVio
{
    public class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new ErrorHandler.AiHandleErrorAttribute());
        }
    }
}
