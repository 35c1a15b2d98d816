/*
 * Provides the per-user session object and a base page that other pages inherit for session
 * checks, localized messages, message boxes, auditing and access to the authentication server. A
 * page calls CheckSession first: it loads spSession from Session into m_ospSession, sets the
 * thread culture from the browser, logs client IP changes and can redirect to login or to password
 * change. GetSystemMessage resolves message names from configuration or from the
 * App_GlobalResources strings for the current UI culture, and DisplayErrorMsg turns messages into
 * styled DIVs inside a PlaceHolder. Audit records go to a daily trace file only when tracing is
 * on, and GetAuthServerApi builds an AuthServerRestApi from web.config settings, optionally per
 * subdomain.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Security;
using BellaFen.Extensions;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using QuariVo;

namespace BellaFen
{
    /// <summary>
    /// The object lives in ASP.NET session state, which needs serializable values in out-of-process
    /// session modes.
    /// </summary>
    [Serializable]
    public class spSession
    {
        User _currentUser = new User();
        private int _dirAuthType;
        private string _domainName = string.Empty;

        private string _ipAddress = string.Empty;
        private string _localDateFormat = string.Empty;


        private string _localTimeFormat = string.Empty;
        private bool _otpValidated;
        private int _partnerId = -1;

        private bool _passwordChangeRequired;

        private string _sessionToken = string.Empty;

        /// <summary>
        /// Session key under which CheckSession looks for this object.
        /// </summary>
        public static string SESSION_CONST = "spSession";

        public static string VERSION_CONST = "Version 2.0/10 ";
        
        /// <summary>
        /// Overwrites the current user's contact and name fields with fixed short literals; the
        /// other session fields keep their values.
        /// </summary>
        public void Initialize()
        {
            CurrentUser.Email = "email";
            CurrentUser.TimeZone = "tz";
            CurrentUser.LoginName = "ln";
            CurrentUser.CellPhone = "cell";
            CurrentUser.FirstName = "first";
            CurrentUser.LastName = "last";
        }

        public User CurrentUser
        {
            get { return _currentUser; }
            set { _currentUser = value; }
        }

        public string DateFormat
        {
            get { return _localDateFormat; }
            set { _localDateFormat = value; }
        }

        public int DirAuthType
        {
            get { return _dirAuthType; }
            set { _dirAuthType = value; }
        }

        public string DomainName
        {
            get { return _domainName; }
            set { _domainName = value; }
        }


        public string IpAddress
        {
            get { return _ipAddress; }
            set { _ipAddress = value; }
        }

        public bool OtpValidated
        {
            get { return _otpValidated; }
            set { _otpValidated = value; }
        }

        public int PartnerId
        {
            get { return _partnerId; }
            set { _partnerId = value; }
        }

        public bool PasswordChangeRequired
        {
            get { return _passwordChangeRequired; }
            set { _passwordChangeRequired = value; }
        }

        public string SessionToken
        {
            get { return _sessionToken; }
            set { _sessionToken = value; }
        }

        public string TimeFormat
        {
            get { return _localTimeFormat; }
            set { _localTimeFormat = value; }
        }

    }

    public class spCommonPage : Page
    {
        /// <summary>
        /// Null until CheckSession finds a session object, so code that uses it should call
        /// CheckSession first.
        /// </summary>
        public spSession m_ospSession;

        protected string AppendIpAddress(string errorMsg)
        {
            // Appends the client IP in brackets and a period, so "Denied" becomes "Denied[ip]."
            return errorMsg + "[" + GetCallingIpAddress() + "].";
        }

        /// <summary>
        /// Returns true when a session object exists. With transferHomePage true, a missing session
        /// redirects to default.aspx and a pending password change redirects to
        /// changepassword.aspx; with false, neither redirect happens and the caller decides.
        /// </summary>
        protected bool CheckSession(bool transferHomePage = true)
        {
            if (Session[spSession.SESSION_CONST] != null)
            {
                m_ospSession = (spSession)Session[spSession.SESSION_CONST];

                if (Request.UserLanguages != null && Request.UserLanguages.Length > 0)
                {
                    // Culture comes from the first Accept-Language entry.
                    try
                    {
                        // the first tag without its quality suffix (";q=0.8")
                        string language = Request.UserLanguages[0].Split(';')[0];
                        // CreateSpecificCulture turns a neutral tag such as "en" into a specific
                        // culture for formatting, while the UI culture keeps the tag as given for
                        // resource lookup.
                        Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(language);
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo(language);
                    }
                    catch (CultureNotFoundException)
                    {
                        // a wildcard or unknown tag leaves the culture as it is
                    }
                }

                // A changed client IP is only audited and never blocks the request; the record is
                // written only when ShowIpMismatch has a non-empty value and tracing is on.
                if (!m_ospSession.IpAddress.Equals(GetCallingIpAddress()))
                {
                    var auditMessage = "IP Mismatch. Potential vulnerability. Please validate these IP address are correct. " + FormatIpMismatchMessage(Context, m_ospSession.IpAddress);
                    if (!SyleLioConfiguration.ShowIpMismatch.IsNullOrEmpty())
                        WriteAuditRecord(m_ospSession.CurrentUser, 9099, 3, auditMessage);
                }

                if (transferHomePage && m_ospSession.PasswordChangeRequired)
                {
                    // true ends the response after the redirect.
                    Response.Redirect("changepassword.aspx", true);
                    return false;
                }
                return true;
            }

            // Without a session, the redirect to the login page happens only when the caller asked
            // for it.
            if (transferHomePage)
                Response.Redirect("default.aspx", true);

            return false;
        }

        /// <summary>
        /// Gives every item the same color.
        /// </summary>
        protected static void DisplayErrorMsg(PlaceHolder placeHolder, ArrayList items, Color color, bool showImage = false)
        {
            ArrayList colors = new ArrayList();
            for (int i =  0; i < items.Count; i++)
                colors.Add(color);

            DisplayErrorMsg(placeHolder, items, colors, showImage);
        }

        protected static void DisplayErrorMsg(PlaceHolder placeHolder, string item, Color color, bool showImage = false)
        {
            ArrayList items = new ArrayList();
            ArrayList colors = new ArrayList();
            items.Add(item);
            colors.Add(color);

            DisplayErrorMsg(placeHolder, items, colors, showImage);
        }

        private static void DisplayErrorMsg(PlaceHolder placeHolder, ArrayList items, ArrayList colors, bool showImage = false)
        {
            var main = placeHolder;

            // If a label from an earlier call already exists in the placeholder, the call does
            // nothing, so only the first message set shown in a request appears.
            var msgBox = (Label)main.FindControl("lblErrorMsgBoxLabel0");
            if (msgBox != null)
                return;

            for (int i = 0; i < items.Count; i++)
            {
                var panelMsgBox = new HtmlGenericControl("DIV") { EnableTheming = false, ID = "divErrorMsgBox" + i};
                string panelStyle = "UImessagebar";
                var imgStyle = "~/images/icons-mini/";
                // Red maps to the error class with stop.png, Green to success with ok.png, Yellow
                // to warning with attention.png and White to info. Any other color adds no class
                // and no file name. Example: two items with colors [Red] give the first DIV
                // "UImessagebar UImessagebar-error" and the second "UImessagebar
                // UIerrormsgtext-default".
                if (i < colors.Count)
                {
                    var icolor = (Color) colors[i];
                    if (icolor == Color.Red)
                    {
                        panelStyle += " UImessagebar-error";
                        imgStyle += "stop.png";
                    }
                    else if (icolor == Color.Green)
                    {
                        panelStyle += " UImessagebar-success";
                        imgStyle += "ok.png";
                    }
                    else if (icolor == Color.Yellow)
                    {
                        panelStyle += " UImessagebar-warning";
                        imgStyle += "attention.png";
                    }
                    else if (icolor == Color.White)
                    {
                        panelStyle += " UImessagebar-info";
                        imgStyle += "exclam-blue16x16.png";
                    }
                }
                else
                {
                    panelStyle += " UIerrormsgtext-default";
                    imgStyle += "exclam-blue16x16.png";
                }
                panelMsgBox.Attributes["class"] = panelStyle;

                // The icon is added only when requested; otherwise imgStyle goes unused.
                if (showImage)
                {
                    var img = new System.Web.UI.WebControls.Image() {ID = "lblErrorMsgBoxImage" + i};
                    img.ImageUrl = imgStyle;
                    panelMsgBox.Controls.Add(img);
                }

                // A Label renders its text without encoding, so callers must pass text that is
                // already encoded where needed; GetSystemMessage encodes by default.
                var msg = new Label() {ID = "lblErrorMsgBoxLabel" + i, Text = (string) items[i], EnableTheming = false};


                panelMsgBox.Controls.Add(msg);
                placeHolder.Controls.Add(panelMsgBox);
            }
        }

        /// <summary>
        /// Uses the per-subdomain account and key when AllowSubdomains is on and the request host
        /// has a subdomain, and the default company account otherwise; the endpoint is shared.
        /// Example: host "a.b.example.com" gives subdomain "a.b" and the settings
        /// "Server.a.b_Account" and "Server.a.b_Key".
        /// </summary>
        protected static AuthServerRestApi GetAuthServerApi(HttpContext context)
        {
            bool subdomains = SyleLioConfiguration.AllowSubdomains();
            AuthServerRestApi api;
            string subdomain = String.Empty;
            // Without a context there is no URL, so the default account is used.
            if (context != null)
                subdomain = GetSubDomain(context.Request.Url);

            if (!subdomains || subdomain.IsNullOrEmpty())
                api = GetAuthServerApi();
            else
            {
                subdomain = subdomain.ToLower();
                api = new AuthServerRestApi(
                             SyleLioConfiguration.GetWebConfigSetting("Server." + subdomain + "_Account"),
                             SyleLioConfiguration.GetWebConfigSetting("Server." + subdomain + "_Key"),
                             SyleLioConfiguration.GetWebConfigSetting("Server.RESTEndPoint"),
                             SyleLioConfiguration.ShouldUseHttpHeaderBasicAuth());
            }
            // The parameterless overload already sets this; setting it again covers the subdomain
            // branch.
            api.TracingOn = SyleLioConfiguration.IsTracingApiOn();
            return api;
        }

        protected string GetCallingIpAddress()
        {
            return this.Context.GetClientIpAddress();
        }
        protected static string ReadWebServerFile(HttpRequest req, string filename)
        {
            // Files come from account_setup under the application's physical path; a missing or
            // unreadable file yields an empty string.
            return ReadTextFile(req.PhysicalApplicationPath + "account_setup\\" + filename);
        }

        protected void WriteAuditRecord(User partnerUser, int errorCode, short severity, string msg)
        {
            // A null user is logged with an empty name.
            WriteAuditRecord(partnerUser == null ? string.Empty : partnerUser.LoginName, errorCode, severity, msg);
        }

        protected void WriteAuditRecord(int errorCode, short severity, string msg)
        {
            WriteAuditRecord(string.Empty, errorCode, severity, msg);
        }



        #region Audit Methods

        /// <summary>
        /// An audit record is a trace line such as "ErrorCode 9099, Severity 3, ...", so nothing is
        /// recorded when tracing is off.
        /// </summary>
        protected static bool WriteAuditRecord(string username, int auditResultCode, short auditSeverity, string message)
        {
            return WriteTraceFile(username, string.Format("ErrorCode {0}, Severity {1}, {2}", auditResultCode,
                                                          auditSeverity, message));
        }

        /// <summary>
        /// Returns true whether tracing is off, the write succeeds or it fails; failures such as a
        /// missing folder are swallowed.
        /// </summary>
        protected static bool WriteTraceFile(string username, string message)
        {
            try
            {
                if (!SyleLioConfiguration.IsTracingOn())
                    return true;

                DateTime now = DateTime.Now;

                string filename = GetCurrentFilePathName(now);
                // Each line is timestamp with milliseconds, username and message, separated by
                // "|".
                string txtLine = string.Format("{0:MM/dd/yyyy HH:mm:ss.fff}|{1}|{2}", now,
                                                username, message);



                // Opened in append mode on each call and closed right after, so lines accumulate
                // in the day's file.
                using (var outputfile = new StreamWriter(filename, true))
                {
                    outputfile.WriteLine(txtLine);
                }
            }
            catch (Exception)
            {

            }
            return true;
        }

        #endregion

        #region System Messages and Help Headers

        /// <summary>
        /// Three names are answered from configuration first: frmTitlePrefix (the product name,
        /// encoded), frmCopyright and frmPageTitleIcon. Every other name, and frmTitlePrefix when
        /// no product name is set, comes from resources, and raw skips HTML encoding of that text.
        /// </summary>
        public string GetSystemMessage(string messageName, bool raw = false)
        {
            string systemMsg;
            try
            {
                if (messageName.Equals("frmTitlePrefix"))
                {
                    systemMsg = SyleLioConfiguration.HelpProductName;
                    if (!systemMsg.IsNullOrEmpty())
                        return HttpUtility.HtmlEncode(systemMsg);
                }
                else
                {
                    if (messageName.Equals("frmCopyright"))
                    {
                        systemMsg = SyleLioConfiguration.HideCopyright; ;
                        if (!systemMsg.IsNullOrEmpty())
                        {
                            // Any casing of "true" hides the notice and returns an empty string.
                            if (systemMsg.Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase))
                                return HttpUtility.HtmlEncode("");
                        }

                        // Returned unencoded because it contains an HTML entity; the year is the
                        // current one.
                        return string.Format("&copy; 1999-{0} PelreZa Corp. All rights reserved.", DateTime.Now.Year);
                    }
                    else
                    {
                        if (messageName.Equals("frmPageTitleIcon"))
                        {
                            systemMsg = SyleLioConfiguration.PageTitleIcon;
                            if (!systemMsg.IsNullOrEmpty())
                                return systemMsg;

                            return "https://www.pelreza.com/favicon.ico";
                        }
                    }
                }
            }
            catch
            {
            }

            string errorMsg;
            // Looks the name up in Resources.Strings for the current UI culture, which
            // CheckSession sets from the browser.
            systemMsg = GetSystemMessage("Resources.Strings", messageName, Thread.CurrentThread.CurrentUICulture, out errorMsg);

            // On a missing resource or a load error, the error text itself is shown, so a missing
            // key appears on the page rather than as a blank.
            if (systemMsg.Length == 0)
                systemMsg = errorMsg;

            return raw ? systemMsg : HttpUtility.HtmlEncode(systemMsg);
        }

        private static string GetSubDomain(Uri url)
        {
            if (url.HostNameType != UriHostNameType.Dns)
                return null;

            string host = url.Host;
            var pieces = host.Split(new[] { '.' });
            if (pieces.Length <= 2)
                return null;

            var lastIndex = host.LastIndexOf(".", StringComparison.Ordinal);
            // endIndex is the dot before the second-to-last label.
            var endIndex = host.LastIndexOf(".", lastIndex - 1, StringComparison.Ordinal);
            return host.Substring(0, endIndex);
        }

        // REM - make sure this calling app has the correct service refernce that has resource that you are looking for!!
        private static string GetSystemMessage(string resourceName, string searchValue, CultureInfo oCi, out string errorMsg)
        {
            var value = string.Empty;
            errorMsg = string.Empty;

            try
            {
                // Loads the App_GlobalResources assembly on every call; GetString returns null
                // when the key is absent.
                var manager = new ResourceManager(resourceName, Assembly.Load("App_GlobalResources"));
                value = manager.GetString(searchValue, oCi);
            }
            catch (Exception e)
            {
                errorMsg = e.Message;
            }

            // null means the key was not found or an exception occurred; errorMsg then explains
            // and an empty string is returned. A key that exists with an empty value returns empty
            // and leaves errorMsg empty.
            if (value != null)
                return value;

            if (errorMsg.Length == 0)
                errorMsg = "Internal Error! resource id " + searchValue + " in resource name " + resourceName + " could not be found";

            value = string.Empty;
            return value;
        }

        /// <summary>
        /// Writes an audit line naming the account and endpoint, then builds the client from the
        /// company account settings.
        /// </summary>
        protected static AuthServerRestApi GetAuthServerApi()
        {
            WriteAuditRecord(string.Empty, 8888, 1,
                "GetAuthServerApi: Account: " + SyleLioConfiguration.GetWebConfigSetting("Server.CompanyAccount") 
                + " EndPoint:" + SyleLioConfiguration.GetWebConfigSetting("Server.RESTEndPoint"));

            return new AuthServerRestApi(
                SyleLioConfiguration.GetWebConfigSetting("Server.CompanyAccount"),
                SyleLioConfiguration.GetWebConfigSetting("Server.CompanyAccountKey"),
                SyleLioConfiguration.GetWebConfigSetting("Server.RESTEndPoint"),
                SyleLioConfiguration.ShouldUseHttpHeaderBasicAuth()) { TracingOn = SyleLioConfiguration.IsTracingApiOn() };
        }

        private static string GetCurrentFilePathName(DateTime now)
        {
            // A configured path is used as given, so it needs its own trailing separator.
            var traceFilePath = !StringExtensions.IsNullOrEmpty(SyleLioConfiguration.TraceFilePath) ? SyleLioConfiguration.TraceFilePath : HttpRuntime.AppDomainAppPath + "\\Trace\\";

            // One file per day, named by year, two-digit month and two-digit day; month 3 and day
            // 7 give "...0307.trc" after the year.
            return string.Format("{0}{1}{2}{3}.trc", traceFilePath, now.Year, now.Month.ToString().PadLeft(2, '0'), now.Day.ToString().PadLeft(2, '0'));
        }

        #endregion
        protected string FormatIpMismatchMessage(HttpContext context, string currentIp)
        {
            // Builds one line with the stored IP, X-Forwarded-For and REMOTE_ADDR, each shown as
            // [null] when empty, so the audit shows which address changed.
            var message = !StringExtensions.IsNullOrEmpty(currentIp) ? "PersistedIP [" + currentIp + "]" : "PersistedIP [null]";

            message += !StringExtensions.IsNullOrEmpty(context.Request.ServerVariables["HTTP_X_FORWARDED_FOR"])
                     ? " HTTP_X_FORWARDED_FOR [" + context.Request.ServerVariables["HTTP_X_FORWARDED_FOR"] + "]"
                     : " HTTP_X_FORWARDED_FOR [null]";

            message += !StringExtensions.IsNullOrEmpty(context.Request.ServerVariables["REMOTE_ADDR"])
                         ? " REMOTE_ADDR [" + context.Request.ServerVariables["REMOTE_ADDR"] + "]"
                         : " REMOTE_ADDR [null]";

            return message;
        }
        #region  Text File Reading

        private static string ReadTextFile(string path)
        {
            var fileString = string.Empty;
            try
            {
                // Any read error leaves fileString empty.
                using (var sr = new StreamReader(path))
                {
                    fileString = sr.ReadToEnd();
                }
            }
            catch (Exception)
            {
            }
            return fileString;
        }


        #endregion

    }
}
