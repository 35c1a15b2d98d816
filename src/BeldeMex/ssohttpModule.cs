/*
 * Rewrites incoming request paths before the page handler runs. A path containing "/logon/" is
 * treated as "/login/" and is sent to SAML/SSOService.aspx, a "/meta/" path to Meta.aspx, and any
 * other path containing "/a/" to default.aspx. In each case the last path segment is passed on as
 * the "d" query value. Paths that end in a slash, and paths without any of these markers, are left
 * unchanged.
 */
using System;
using System.Linq;
using System.Web;

namespace BeldeMex
{
    //*********************************************************************
    public class ssohttpModule :
    #pragma warning disable 1591
        IHttpModule
    #pragma warning restore 1591
    {

        #pragma warning disable 1591
        public ssohttpModule()
        #pragma warning restore 1591
        {
		}

		/// <summary>
		/// Set in Init and read by the event handler to reach the current request's context.
		/// </summary>
		private HttpApplication _httpApp;

        #pragma warning disable 1591
        /// <summary>
        /// Nothing to release; the module holds only the application reference.
        /// </summary>
        void System.Web.IHttpModule.Dispose()
        #pragma warning restore 1591
        {
        }

        #pragma warning disable 1591
        void System.Web.IHttpModule.Init(HttpApplication context)
        #pragma warning restore 1591
        {
            // The handler is bound to AuthorizeRequest, so rewrites happen after
            // authentication and before the handler runs.
            context.AuthorizeRequest += new EventHandler(context_AuthorizeRequest);
            // Saved so that the handler can reach the request through the application, since the
            // handler uses neither of its own arguments.
            _httpApp = context;
        }


        //=====================================================================
        private void context_AuthorizeRequest(object sender, EventArgs e)
        //=====================================================================
        {
            // A local copy of the path. Replacing "/logon/" below changes only this copy, never
            // the request itself.
            string path = _httpApp.Context.Request.Path;

            // A "/logon/" path becomes a "/login/" path here, so it falls into the login branch
            // below.
            if (path.Contains("/logon/"))
            {
                SsoUtil.WriteDiagnosticTrace($"ssohttpModule: context_AuthorizeRequest() processing /logon/ changing to /login/");
                path = _httpApp.Context.Request.Path.Replace("/logon/", "/login/");
                SsoUtil.WriteDiagnosticTrace($"ssohttpModule: context_AuthorizeRequest() httpApp.Context.Request.Path  = {path}");
            }

            // The login branch is checked first, so a path that contains both "/login/" and
            // "/meta/" is treated as a login.
            if (path.Contains("/login/"))
            {
                SsoUtil.WriteDiagnosticTrace($"ssohttpModule: context_AuthorizeRequest() processing /logon/ changing to /login/");
                path = _httpApp.Context.Request.Path.Replace("/logon/", "/login/");
                SsoUtil.WriteDiagnosticTrace($"ssohttpModule: context_AuthorizeRequest() httpApp.Context.Request.Path  = {path}");

                int posSlash = path.LastIndexOf("/login/");
                if (posSlash != -1)
                {
                    // The code is whatever follows the last slash, not the text right after
                    // "/login/". For "/x/login/abc" the last slash is at index 8, so the code
                    // starts at index 9 and is "abc".
                    posSlash = path.LastIndexOf("/");
                    posSlash = posSlash + 1;
                    // A path ending in a slash, such as "/x/login/", leaves nothing after it, so
                    // no rewrite happens and the request is left unchanged.
                    if (posSlash < path.Length)
                    {
                        string code = path.Substring(posSlash, _httpApp.Context.Request.Path.Length - posSlash);
                        // The original query string is kept and "&d=code" is appended. For
                        // "/x/login/abc?y=1" the rewritten query is "y=1&d=abc"; with no query
                        // string it becomes "&d=abc".
                        _httpApp.Context.RewritePath("~/SAML/SSOService.aspx", null, _httpApp.Context.Request.QueryString?.ToString() + "&d=" + code, false);
                        SsoUtil.WriteDiagnosticTrace($"ssohttpModule: context_AuthorizeRequest() processing /login/");
                        return;
                    }
                }
            }
            else if (_httpApp.Context.Request.Path.Contains("/meta/"))
            {
                // Used only when the path has no "/login/". The code is again the last segment:
                // "/meta/abc" gives "abc".
                int posSlash = _httpApp.Context.Request.Path.LastIndexOf("/meta/");

                if (posSlash != -1)
                {
                    posSlash = _httpApp.Context.Request.Path.LastIndexOf("/");
                    posSlash = posSlash + 1;
                    if (posSlash < _httpApp.Context.Request.Path.Length)
                    {
                        string code = _httpApp.Context.Request.Path.Substring(posSlash, _httpApp.Context.Request.Path.Length - posSlash);
                        // The original query string is replaced entirely by a single URL-encoded
                        // "d" value.
                        _httpApp.Context.RewritePath("~/Meta.aspx", null, "d=" + System.Web.HttpUtility.UrlEncode(code), false);
                        SsoUtil.WriteDiagnosticTrace($"ssohttpModule: context_AuthorizeRequest() processing /meta/");
                        return;
                    }
                }
            }
            else
            {

                // Checked only when the path contains neither "/login/" nor "/meta/".
                int posSlash = _httpApp.Context.Request.Path.LastIndexOf("/a/");

                if (posSlash != -1)
                {
                    posSlash = _httpApp.Context.Request.Path.LastIndexOf("/");
                    posSlash = posSlash + 1;
                    if (posSlash < _httpApp.Context.Request.Path.Length)
                    {
                        string code = _httpApp.Context.Request.Path.Substring(posSlash, _httpApp.Context.Request.Path.Length - posSlash);
                        // This one-argument form takes the query from the new path, so the
                        // request's own query string is replaced by the URL-encoded "d" value.
                        _httpApp.Context.RewritePath("/default.aspx?d=" + System.Web.HttpUtility.UrlEncode(code));

                            SsoUtil.WriteDiagnosticTrace($"ssohttpModule: context_AuthorizeRequest() processing /a/");
                    }
                }

            }
        }
    }
}
