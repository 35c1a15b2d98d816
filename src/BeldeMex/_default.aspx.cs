/*
 * Renders the signed-in user's landing page: a grid of the SSO applications assigned to the user,
 * with a policy status and an action flag per row, plus log-off and change-password buttons.
 * Page_Load sends a session without a validated one-time password back to SSOLogin.aspx, and a
 * session flagged with an expired password to ChangePassword.aspx. SetApps rebuilds the grid from
 * the database on every request and keeps the resulting DataSet in Session["SSOAppsListDataSet"],
 * which lnk_Click reads by row index. Both lnk_Click and scriptEvent_Command put the chosen app id
 * in Session["SSOPartnerAppId"] and register a client script that opens SPLauncher.aspx.
 */
using System;
using System.Data;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using SyleLioClassLib;
using SyleLioClassLib.Models;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Crypto;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using EO.Web;
using System.Drawing;

namespace BeldeMex
{
	public class _default 
        : spCommonPage
	{

        //************************** User Interface  Variables ********************************
        protected System.Web.UI.HtmlControls.HtmlHead Head1;
        protected System.Web.UI.HtmlControls.HtmlLink PageTitleIcon;
        protected System.Web.UI.HtmlControls.HtmlImage ssologo;
        protected System.Web.UI.HtmlControls.HtmlGenericControl divMessageBar;
        protected System.Web.UI.WebControls.PlaceHolder phErrorMsgBox;
        /// <summary>
        /// SetApps writes header text into columns 0, 1 and 2 of this grid, so a grid with fewer
        /// than three columns throws there.
        /// </summary>
        protected EO.Web.Grid Grid1;
        protected EO.Web.ScriptEvent scriptEventCommand;

        protected System.Web.UI.WebControls.Button btnLogoff;
        protected System.Web.UI.WebControls.Button btnChangePassword;
        protected System.Web.UI.WebControls.Label lblCopy;

        //************************** End User Interface  Variables ********************************

        //************************** Form Events ********************************
        protected void Page_Load(object sender, System.EventArgs e)
        {
            // CheckSession runs before any use of MOspSession. The one-time-password check follows
            // it, so a session without a validated one-time password never reaches the app list.
            CheckSession();

            if (!MOspSession.OtpValidated)
            {
                SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx - !MOspSession.OtpValidated, Redirecting to " + Server.UrlEncode("default.aspx"));
                Response.Redirect("SSOLogin.aspx" + "?ReturnURL=" + Server.UrlEncode("default.aspx"), true);
                return;
            }
            // An expired-password flag in session takes priority over showing the app list.
            if (Session["Password Expired"] != null)
            {
                SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx - Session[\"Password Expired\"]!=null, Redirecting to ChangePassword.aspx");
                Response.Redirect("ChangePassword.aspx", true);
                return;
            }

            String errMsg;
            // Evaluated on every request, postbacks included, so the button state follows the
            // partner's current setting.
            btnChangePassword.Enabled = SsoUtil.IsChangePasswordAllowed(MOspSession.CurrentUser.PartnerId, out errMsg);

            // ************** Only needs to be executed once ***************

            if (!IsPostBack)
            {
                // The greeting runs only on the first request. A null current user goes back to
                // login with default.aspx as the return URL.
                TablePartnerUser partnerUser = MOspSession.CurrentUser;
                if (partnerUser == null)
                {
                    SsoUtil.WriteDiagnosticTrace("SSOLogin.aspx - partnerUser == null, Redireting to " + Server.UrlEncode("default.aspx"));
                    Response.Redirect("SSOLogin.aspx" + "?ReturnURL=" + Server.UrlEncode("default.aspx"), true);
                    return;
                }
                String userName = Util.CreateFullUserName(partnerUser.FirstName, partnerUser.LastName, " ");


                GetDaysToExpiratrion();
                // The "Password Changed" flag is shown once and then cleared. A later visit gets
                // the normal login greeting, with the user's full name in %1.
                if (Session["Password Changed"] != null)
                {
                    SetInfoMsg("Password has been changed.");
                    Session["Password Changed"] = null;
                }
                else
                {
                    SetInfoMsg(GetSystemMessage("frmTitleIdentityProvider_aspxMsgLoginOk").Replace("%1", userName));
                }
                
            }
            // Page_Load runs before control event handlers in the ASP.NET page lifecycle, so on a
            // postback lnk_Click sees the DataSet this call has just stored in session.
            SetApps();                  // new set applications each time to refresh.
            SetPageTitle();
                

        }
        //************************** End Form Events ********************************

        protected void btnChangePassword_Click(object sender, System.EventArgs e)
        {
            Response.Redirect("ChangePassword.aspx", true);
        }
        protected void btnLogin_Click(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// The log-off is audited with the current user before the session is ended. The redirect
        /// carries the domain name, URL-encoded, as the d query parameter.
        /// </summary>
        protected void btnLogoff_Click(object sender, System.EventArgs e)
        {
            WriteAuditRecord(MOspSession.CurrentUser,
                    AuditResultCode.Success.Code,
                    AuditSeverity.LOG_NOTICE,
                    AuditAction.IdentityProviderLogoff.Id,
                    "User has logged off", "");
            
            EndSesssion();
            Response.Redirect("SSOLogin.aspx" + "?d=" + HttpUtility.UrlEncode(MOspSession.DomainName), true);
        }
        /// <summary>
        /// The LinkButton's ID is its row index in the session DataSet; for example, ID "2" selects
        /// the third row. The app id and name come from that row, and the DataSet is removed from
        /// session once the app id is stored. Any failure here, such as a non-numeric ID or an
        /// index past the last row, shows the exception text instead of launching.
        /// </summary>
        protected void lnk_Click(object sender, System.EventArgs e)
        {
            String appName;
            try
            {
                int appindex = Convert.ToInt32(((LinkButton) sender).ID);

                // Without a stored app list no app can be resolved, so the start-failed message is
                // shown.
                if (Session["SSOAppsListDataSet"] == null)
                {
                    SetErrorMsg(GetSystemMessage("frmTitleIdentityProvider_aspxMsgAppStartFailed"));
                    return;
                }
                DataSet ds = (DataSet) Session["SSOAppsListDataSet"];
                String appId = ds.Tables[0].Rows[appindex]["PartnerSSOAppsId"].ToString();
                appName = ds.Tables[0].Rows[appindex]["PartnerSSOAppsSSOAppName"].ToString();
                Session["SSOPartnerAppId"] = Convert.ToInt32(appId);
                Session["SSOAppsListDataSet"] = null;
           
            }
            catch (Exception ex)
            {
                SetErrorMsg(ex.ToString());
                return;
            }


            String finalmessage = GetSystemMessage("frmTitleIdentityProvider_aspxMsgAppStarting").Replace("%1", appName);
            SetInfoMsg(finalmessage);


            // The script only opens SPLauncher.aspx in a new window; the selected app travels in
            // Session["SSOPartnerAppId"], set above.
            StringBuilder sb = new StringBuilder();
            sb.Append("<script type=\"text/javascript\">");
            sb.Append("openWindow('SPLauncher.aspx', '_blank');");
            sb.Append("</script>");
            ClientScript.RegisterClientScriptBlock(GetType(), "openPrintWindow", sb.ToString());

        }
        /// <summary>
        /// Grid commands arrive with the app id as CommandArgument. Only Edit and Start are
        /// handled, and other command names are ignored. Both store the app id and command name in
        /// session even if a later check returns early. Only Start launches, and only when the app
        /// belongs to the user's partner and is not IdP-only.
        /// </summary>
        protected void scriptEvent_Command(object sender, CommandEventArgs e)
        {


            int appid = e.CommandArgument.ToString().ToInt32();
            string appname = "App";
            if (e.CommandName.Equals("Edit") || e.CommandName.Equals("Start"))
            {
                Session["SSOPartnerAppId"] = appid;
                Session["Mode"] = e.CommandName;

                Connection conn = new Connection();


                try
                {
                    if (!conn.Connect(false))
                    {
                        SetErrorMsg(conn.GetLastError());
                        return;
                    }

                    conn.OpenConnection();

                    // A null app means the lookup has already shown and logged the internal error.
                    TablePartnerSSOApps ssoApp = GetPartnerSsoAppByApId(conn, appid);
                    if (ssoApp == null)
                    {
                        return;
                    }

                    if (ssoApp.SSOAllowableInitiation != null &&
                        (int)ssoApp.SSOAllowableInitiation == (int)SsoUtil.SSOAllowableInitiation.IdpOnly)
                    {
                        return;
                    }

                    if (e.CommandName.Equals("Edit"))
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                    SetErrorMsg(ex.Message);
                    return;
                }
                finally
                {
                    // This finally block also runs on each return above, so the connection is
                    // closed on every path.
                    conn.CloseConnection();
                }

                // %1 is filled with the fixed text "App" rather than the app's own name.
                string finalmessage = GetSystemMessage("frmTitleIdentityProvider_aspxMsgAppStarting").Replace("%1", appname);
                SetOkMsg(finalmessage);


                StringBuilder sb = new StringBuilder();
                sb.Append("<script type=\"text/javascript\">");
                sb.Append("openWindow('SPLauncher.aspx', '_blank');");
                sb.Append("</script>");
                ClientScript.RegisterClientScriptBlock(GetType(), "openPrintWindow", sb.ToString());
            }
        }

        /// <summary>
        /// Appends one javascript anchor that calls raisesGridEvent with the command and data.
        /// Every call after the first prefixes "&amp;nbsp;&amp;nbsp;|&amp;nbsp;&amp;nbsp;" as a
        /// separator. Data, title and display text are HTML-encoded before FormatDataForJScript;
        /// the command goes only through FormatDataForJScript.
        /// </summary>
        private void AddGridActionDataFormatCommandEx(String command, String displaycommand, String data, String title, StringBuilder sb)
        {
            String sdata = HttpUtility.HtmlEncode(data).FormatDataForJScript();
            String stitle = HttpUtility.HtmlEncode(title).FormatDataForJScript();
            String sdisplaycommand = HttpUtility.HtmlEncode(displaycommand).FormatDataForJScript();
            String scommand = command.FormatDataForJScript();


            if (sb.Length != 0)
            {
                sb.Append("&nbsp;&nbsp;|&nbsp;&nbsp;");
            }
            sb.Append("<a title=\"" + stitle + "\"href=\"javascript:raisesGridEvent('" + scommand + "'," + sdata + ")\">" + sdisplaycommand + "</a>");

        }
        /// <summary>
        /// Returns the whole days left until the current user's password expiration date, clamped
        /// at 0; for example, 3.5 days ahead gives 3 and a past date gives 0. Returns 1000 when
        /// DirectoryAuthType is not 0, and -1 when expiration days are unset, the connection fails
        /// or an exception occurs. Default settings are used when no partner settings row exists.
        /// </summary>
        private int GetDaysToExpiratrion()
        {
            int ExpireInDays = -1;

            Connection conn = new Connection();
            try
            {
                if (!conn.Connect(false))
                {
                    SetErrorMsg(conn.GetLastError());
                    return -1;
                }
                conn.OpenConnection();

                InterfacePartnerSettings partnerSettingsInterface = new InterfacePartnerSettings();
                TablePartnerSettings partnerSetting = partnerSettingsInterface.FindPartnerSettingsByPartnerId(conn, MOspSession.PartnerId);
                if (partnerSetting == null)
                {
                    partnerSetting = partnerSettingsInterface.GetDefaultSettings();
                }
                if (partnerSetting.DirectoryAuthType.Value != 0)
                {
                    return 1000;
                }
                if (partnerSetting.PasswordExpirationDays != null)
                {
                    TimeSpan dif = (TimeSpan)(MOspSession.CurrentUser.PasswordExpirationDate.Value - DateTime.Now);

                    ExpireInDays = dif.Days >= 0 ? dif.Days : 0;
                }


            }
            catch (Exception ex)
            {
                SetErrorMsg(ex.Message);
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }
            return ExpireInDays;
        }

        /// <summary>
        /// Looks the app up within the logged-in user's partner, so an id belonging to another
        /// partner comes back null. On null it shows the internal-error message with the
        /// InvalidSspAppId code in %1 and writes a LOG_CRIT entry before returning null.
        /// </summary>
        private TablePartnerSSOApps GetPartnerSsoAppByApId(Connection conn, int ssoPartnerAppId)
        {
            TablePartnerUser loggedInUser = MOspSession.CurrentUser;
            TablePartnerSSOApps ssoApp = new InterfacePartnerSsoApps().GetPartnerSsoAppByPartnerIdByAppId(conn, loggedInUser.PartnerId, ssoPartnerAppId);
            if (ssoApp == null)
            {
                string ls_error = GetSystemMessage("SSO_INTERNAL_ERROR_MSG");
                ls_error = ls_error.Replace("%1", SsoUtil.SsoInternalError.InvalidSspAppId.ToString());
                SetErrorMsg(ls_error);
                SsoUtil.WriteLogInfo(conn, null, SsoUtil.SsoInitiator.SP, AuditResultCode.SSOInternalError,
                       AuditSeverity.LOG_CRIT, ls_error, "", this);

                return null;

            }
            return ssoApp;
        }


        /// <summary>
        /// Loads the distinct apps assigned to the current user, adds three computed columns, fills
        /// them row by row, then binds. Grid1.DataSource is assigned before the columns are added;
        /// this works because the grid holds the same DataTable and binding happens after the loop.
        /// </summary>
        private void SetApps()
        {

            Connection conn = new Connection();

            Grid1.Columns[0].HeaderText = GetSystemMessage("GEN_LabelGridAction");
            Grid1.Columns[1].HeaderText = GetSystemMessage("GEN_LabelSSOAppStatus");
            Grid1.Columns[2].HeaderText = GetSystemMessage("GEN_LabelSSOApp");

            DataSet ds = new DataSet();
            try
            {
                if (!conn.Connect(false))
                {
                    SetErrorMsg(conn.GetLastError());
                    return;
                }
                conn.OpenConnection();

                InterfacePartnerSsoSettings libssoPartnerApps = new InterfacePartnerSsoSettings();
                TablePartnerSSOSettings _ssoPartnerSettings = libssoPartnerApps.GetPartnerSsoSettingsByPartnerId(conn, MOspSession.CurrentUser.PartnerId);
                InterfacePartnerUserSso libPartnerApps = new InterfacePartnerUserSso();
                ds = libPartnerApps.GetDistinctPartnerSsoUserAppsByPartnerIdByPartnerUserId(conn, MOspSession.CurrentUser.PartnerId, MOspSession.CurrentUser.Id);
                SsoUtil.WriteDiagnosticTrace(String.Format("default.aspx: SetApps() - PartnerId= {0}, PartnerUserId={1} Rows={2} ",
                    MOspSession.CurrentUser.PartnerId, MOspSession.CurrentUser.Id, ds.Tables[0].Rows.Count));
                Grid1.DataSource = ds.Tables[0];
                ds.Tables[0].Columns.Add("StatusDisplay");
                ds.Tables[0].Columns.Add("Action");
                ds.Tables[0].Columns.Add("Initiation");

                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    // Action starts at 1 and drops to 0 when the app allows only IdP initiation or
                    // when policy validation fails. For example, a non-IdP-only app that fails
                    // policy ends with StatusDisplay "Not permitted" and Action 0.
                    int action = 1;
                    int appid = (int)dr["PartnerSSOAppsSSOAppId"];
                    // A missing app leaves Initiation empty. The lookup also shows its own error
                    // message, so one bad row can replace the page message.
                    TablePartnerSSOApps ssoApp = GetPartnerSsoAppByApId(conn, appid);

                    if (ssoApp != null)
                    {
                        dr["Initiation"] = ssoApp.SSOAllowableInitiation.ToString();

                        if (ssoApp.SSOAllowableInitiation != null &&
                            (int)ssoApp.SSOAllowableInitiation == (int)SsoUtil.SSOAllowableInitiation.IdpOnly)
                        {
                            action = 0;
                        }
                    }



                    // BeginEdit and AcceptChanges bracket the column writes, so each row is
                    // committed with no pending changes before binding.
                    dr.BeginEdit();

                    // check policies assess policy

                    string strmsg;
                    // Each app is checked against the current user and the calling IP, with the
                    // IdP as initiator.
                    if (SsoUtil.ValidatePolicy(conn,
                            MOspSession.CurrentUser, appid,
                            GetCallingIpAddress(), SsoUtil.SsoInitiator.IdP,
                            this, out strmsg))
                    {
                        dr["StatusDisplay"] = "OK";
                    }
                    else
                    {
                        dr["StatusDisplay"] = "Not permitted";
                        action = 0;
                    }
                    dr["Action"] = action;
                 
                    dr.AcceptChanges();
                }
                Grid1.DataBind();

            }
            catch (Exception ex)
            {
                SetErrorMsg(ex.Message);

            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }
            // The DataSet is stored even after an exception, possibly only partly filled. An early
            // return on a failed connect skips this line and leaves the previous session value in
            // place.
            Session["SSOAppsListDataSet"] = ds;

        }
        /// <summary>
        /// All four message helpers write into the same placeholder and differ only in colour: red
        /// for errors, white for info, yellow for warnings, green for success.
        /// </summary>
        protected void SetErrorMsg(string msg)
        {
            ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, msg, System.Drawing.Color.Red);
        }
        protected void SetInfoMsg(string msg)
        {
            ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, msg, System.Drawing.Color.White);
        }
        protected void SetWarningMsg(string msg)
        {
            ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, msg, System.Drawing.Color.Yellow);
        }

        protected void SetOkMsg(string msg)
        {
            ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, msg, System.Drawing.Color.Green);
        }
        private void SetPageTitle()
        {
            Title = GetSystemMessage("frmTitleIdentityProviderPrefix") + " : " + GetSystemMessage("frmTitleIdentityProvider_aspxMsgLoginSuccess");
            btnLogoff.Text = GetSystemMessage("GEN_ButtonLogoff");
            btnChangePassword.Text = GetSystemMessage("frmTitleIdentityProvider_aspxMsgChangePassword");
            lblCopy.Text = GetSystemMessage("frmCopyright");
            PageTitleIcon.Href = GetSystemMessage("frmPageTitleIcon");
        }
    }
    
}
