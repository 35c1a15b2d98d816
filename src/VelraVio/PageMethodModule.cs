using System;
using System.Reflection;
using System.Web;
using System.Web.UI;

namespace VelraVio
{
    /// <summary>
    /// Serves the pages' [WebMethod]s (POST PAGE.aspx/METHOD with a JSON body, answered {"d": ...}), as ASP.NET AJAX
    /// does for a request that names a method after the page: default.aspx's second factor (SendOtpMethod,
    /// SendPushMethod, CheckPushStatusMethod, CancelPushMethod, CreateFidoServerSessionToken) and activate.aspx's FIDO
    /// methods. Mono's ScriptModule would also take every JSON POST to a page without a method name, which the JSON
    /// doors read themselves, so web.config removes it and registers this module in its place.
    /// </summary>
    public class PageMethodModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            // after the session is acquired (the methods read it), before the page runs
            application.PreRequestHandlerExecute += OnPreRequestHandlerExecute;
        }

        public void Dispose()
        {
        }

        private void OnPreRequestHandlerExecute(object sender, EventArgs e)
        {
            HttpApplication application = (HttpApplication)sender;
            HttpContext context = application.Context;
            string contentType = context.Request.ContentType;

            // Only a call of a page method: a page, a method name after it, a JSON body.
            if (!(context.Handler is Page) || string.IsNullOrEmpty(context.Request.PathInfo) || contentType == null ||
                !contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Mono's own page-method handler (what its ScriptModule hands such a request to) runs the method.
            Type restHandlerType = typeof(ScriptManager).Assembly.GetType("System.Web.Script.Services.RestHandler");
            MethodInfo getHandler = restHandlerType.GetMethod("GetHandler", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            IHttpHandler handler = (IHttpHandler)getHandler.Invoke(null, new object[] { context, context.Handler.GetType(), context.Request.FilePath });
            handler.ProcessRequest(context);
            application.CompleteRequest();
        }
    }
}
