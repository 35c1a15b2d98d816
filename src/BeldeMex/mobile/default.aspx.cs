/*
 * Serves as the mobile landing page for a signed-in partner user. On first load it sends a user
 * with no current session user to SSO login, and otherwise greets them by full name. On every
 * request it rebuilds Grid1 with the user's SSO apps, marks each one OK or NO by policy check, and
 * sets the page texts. The grid's action column carries Start and Edit links with an app id.
 * scriptEvent_Command takes those commands, stores the id and mode in session and checks that the
 * app belongs to the user's partner. For Start it also registers a script that opens the launcher
 * page.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Drawing;
using System.Text;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using SyleLioClassLib;
using SyleLioClassLib.Models;
using SyleLioClassLib.Database;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Extensions;

namespace BeldeMex.mobile
{
    public partial class _default : spCommonPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Runs on every request, before the first-load branch reads MOspSession.CurrentUser.
            CheckSession();
            if (!IsPostBack)
            {       // Initial Login sequence,
                    // Login vai and go to default.aspx, display messages, display Apps
                TablePartnerUser user = MOspSession.CurrentUser;
                if (user == null)
                {
                    // Passing true ends the response here, so the greeting below is never built
                    // for a missing user. ReturnURL carries default.aspx, URL-encoded.
                    Response.Redirect("SSOLogin.aspx?ReturnURL=" + Server.UrlEncode("default.aspx"), true);
                    return;
                }
                string strFullname = Util.CreateFullUserName(user.FirstName, user.LastName, " ", false);
                string strLoginOkMessage = GetSystemMessage("frmTitleIdentityProvider_aspxMsgLoginOk");
                // The stored message text uses %1 as the slot for the user's full name.
                strLoginOkMessage = strLoginOkMessage.Replace("%1", strFullname);
                SetInfoMsg(strLoginOkMessage);
            }
            // Runs on postbacks too, so the grid is re-queried, each app's policy status is
            // re-evaluated and the grid is rebound on every request.
            this.SetApps();
            this.SetPageTitle();
        }

        protected void btnLogin_Click(object sender, EventArgs e)
        {
        }

        protected void scriptEvent_Command(object sender, CommandEventArgs e)
        {
            int ssoPartnerAppId = e.CommandArgument.ToString().ToInt32();
            string displayText = "App";

            // Commands other than Edit and Start are ignored entirely, and no session values are
            // written for them.
            if (e.CommandName.Equals("Edit") ||
                 e.CommandName.Equals("Start"))
            {
                // Both session values are set before the ownership check, so they remain in
                // session even when the lookup below fails.
                Session["SSOPartnerAppId"] = ssoPartnerAppId;
                Session["Mode"] = e.CommandName;
                Connection conn = new Connection();
                try
                {
                    if (!conn.Connect(false)) { SetErrorMsg(conn.GetLastError()); return; }
                    else
                    {
                        conn.OpenConnection();
                        // A null result means the id is not among the current partner's apps. The
                        // lookup has already shown and logged the error.
                        if (GetPartnerSsoAppByApId(conn, ssoPartnerAppId) == null)
                            { return; }
                        // Edit the SSO Application
                        if (e.CommandName.Equals("Edit"))
                        { 
                            // For Edit nothing follows the ownership check. The finally block
                            // still closes the connection.
                            return; 
                        }
                   
                    }
                }
                catch (Exception ex)
                {
                    SetErrorMsg(ex.Message);
                    return;
                }
                finally { conn.CloseConnection(); }
                // Start the SSO Application
                string strStartingAppMessage = GetSystemMessage("frmTitleIdentityProvider_aspxMsgAppStarting");
                strStartingAppMessage = strStartingAppMessage.Replace("%1", displayText);
                SetOkMsg(strStartingAppMessage);
                StringBuilder sb = new StringBuilder();
                sb.Append(@"<script type=""text/javascript"">");
                // The window name is displayText plus the id, so app 42 opens in a window named
                // App42. The launcher URL has no query string. The chosen app and mode exist only
                // in the session values set above.
                sb.Append(@"openmobileWindow('" + "../SPLauncher.aspx" + "', '" + displayText + ssoPartnerAppId.ToString() + "');");
                sb.Append(@"</script>");
                // ASP.NET keeps only the first block registered under a given type and key pair.
                ClientScript.RegisterClientScriptBlock(this.GetType(), "openPrintWindow", sb.ToString());
            }
        }

        /// <summary>
        /// Appends one action link to sb. A pipe separator goes in front when sb already holds a
        /// link, so the second call yields "Start | Edit". Data, title and label are HTML-encoded
        /// and then escaped for script. The command is only escaped for script.
        /// </summary>
        private void AddGridActionDataFormatCommandEx(string command, string displaycommand, string data, string title, StringBuilder sb)
        {
            string sData = data.HtmlEncode().FormatDataForJScript();
            string sTitle = title.HtmlEncode().FormatDataForJScript();
            string sCmd = displaycommand.HtmlEncode().FormatDataForJScript();
            string sOp = command.FormatDataForJScript();

            if (sb.Length != 0)
            { sb.Append(@"&nbsp;&nbsp;|&nbsp;&nbsp;"); }

            sb.Append(@"<a " + @"title=""" + sTitle + @"""" +
                @"href=" + @"""" + "javascript:" + @"raisesGridEvent('" + sOp + @"'," + sData + @")" + @"""" + ">" + sCmd + @"</a>");
        }

        /// <summary>
        /// Looks up the app by id, limited to the current user's partner. On a miss it shows
        /// SSO_INTERNAL_ERROR_MSG with the InvalidSspAppId code in place of %1. It also writes a
        /// Major audit entry and returns null.
        /// </summary>
        private TablePartnerSSOApps GetPartnerSsoAppByApId(Connection conn, int ssoPartnerAppId)
        {
            TablePartnerUser user = MOspSession.CurrentUser;
            TablePartnerSSOApps dbApp =
              new InterfacePartnerSsoApps().GetPartnerSsoAppByIdByPartnerId(conn, ssoPartnerAppId, user.PartnerId);
            if (dbApp == null)
            {
                string strMsg1 = GetSystemMessage("SSO_INTERNAL_ERROR_MSG");
                strMsg1 = strMsg1.Replace("%1", SsoUtil.SsoInternalError.InvalidSspAppId.ToString());
                SetErrorMsg(strMsg1);
                SsoUtil.WriteLogInfo(conn, null, SsoUtil.SsoInitiator.SP, AuditResultCode.SSOInternalError, AuditSeverity.Major,
                     strMsg1, string.Empty,
                     this);
                return null;
            }
            return dbApp;
        }

        private void SetApps()
        {
            Connection conn = new Connection();
            StringBuilder sb = new StringBuilder();
            // "{0}" is passed as the link data, so the format placeholder stays in the column's
            // DataFormat string.
            AddGridActionDataFormatCommandEx("Start", GetSystemMessage("GEN_LabelGridActionStart"),
                "{0}",
                GetSystemMessage("GEN_LabelGridActionStart"), sb);
            AddGridActionDataFormatCommandEx("Edit", GetSystemMessage("GEN_LabelGridActionEdit"), "{0}",
                GetSystemMessage("GEN_LabelGridActionEdit"), sb);
            Grid1.Columns[0].DataFormat = sb.ToString();
            Grid1.Columns[0].HeaderText = GetSystemMessage("GEN_LabelGridAction");

            Grid1.Columns[1].HeaderText = GetSystemMessage("GEN_LabelSSOAppStatus");
            Grid1.Columns[2].HeaderText = GetSystemMessage("GEN_LabelSSOApp");
            DataSet dsApp = new DataSet();
            try
            {
                if (!conn.Connect(false)) { SetErrorMsg(conn.GetLastError()); return; }
                else
                {
                    conn.OpenConnection();
                    TablePartnerSSOSettings dbSsoSetting = new InterfacePartnerSsoSettings().GetPartnerSsoSettingsByPartnerId(conn, MOspSession.CurrentUser.PartnerId);
                    dsApp = new InterfacePartnerUserSso().GetDistinctPartnerSsoUserAppsByPartnerIdByPartnerUserId(conn, 
                        MOspSession.CurrentUser.PartnerId,
                        MOspSession.CurrentUser.Id);
                    SsoUtil.WriteDiagnosticTrace(string.Format("default.aspx (mobile): SetApps() - PartnerId= {0}, PartnerUserId={1} Rows={2} ",
                        MOspSession.CurrentUser.PartnerId,
                        MOspSession.CurrentUser.Id,
                        dsApp.Tables[0].Rows.Count));
                    // The table is assigned before the status column is added. Because it is the
                    // same table object, StatusDisplay is present when DataBind runs below.
                    Grid1.DataSource = dsApp.Tables[0];
                    // add column for status
                    dsApp.Tables[0].Columns.Add("StatusDisplay");
                    foreach (DataRow r in dsApp.Tables[0].Rows)
                    {
                        // The cast throws if the id is DBNull or not an int. The catch below then
                        // shows the exception message.
                        int iId = (int)r["PartnerSSOAppsSSOAppId"];
                        r.BeginEdit();
                        string strStatus;
                        // Each app is checked against the caller's IP with the IdP initiator. Only
                        // the true or false result is shown, and strStatus is not used.
                        if (SsoUtil.ValidatePolicy(conn, MOspSession.CurrentUser, iId, GetCallingIpAddress(),
                            SsoUtil.SsoInitiator.IdP, this,
                            out strStatus))
                        {
                            r["StatusDisplay"] = "OK";
                        }
                        else
                        {
                            r["StatusDisplay"] = "NO";
                        }
                        // Commits the edit so each row is left in the Unchanged state before the
                        // set is bound and stored in session.
                        r.AcceptChanges();
                    }
                    Grid1.DataBind();
                }
            }
            catch (Exception ex)
            {
                SetErrorMsg(ex.Message);
            }
            finally
            {
                // Runs on the early return after a failed Connect as well.
                conn.CloseConnection();
                conn.Dispose();
            }
            // Stored even on failure. If Connect failed, this is the empty DataSet with no tables.
            Session["SSOAppsListDataSet"] = dsApp;
        }
        #region Messages
        /// <summary>
        /// All three helpers write to phErrorMsgBox and differ only in colour: red for errors,
        /// white for info, green for success.
        /// </summary>
        protected void SetErrorMsg(string msg)
        {
            ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, msg, Color.Red);
        }

        protected void SetInfoMsg(string msg)
        {
            ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, msg, Color.White);
        }

        protected void SetOkMsg(string msg)
        {
            ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, msg, Color.Green);
        }
        #endregion Messages
        #region Diagnostic
        private void SetPageTitle()
        {
            this.Title = GetSystemMessage("frmTitleIdentityProviderPrefix") + " : " +
                GetSystemMessage("frmTitleIdentityProvider_aspxMsgLoginSuccess");
            lblCopy.Text = GetSystemMessage("frmCopyright");
            PageTitleIcon.Href = GetSystemMessage("frmPageTitleIcon");
        }
        #endregion Diagnostic
    }
}
