/*
 * Shows all SSO application templates in a grid to super administrators and handles the edit and
 * delete actions from its rows. Edit checks that the application exists, stores its id in session
 * under SSOAppId and redirects to ssoappdetail.aspx. Delete removes nothing at once; it stages the
 * id and name in session and opens a confirmation dialog. The confirm button passes those staged
 * values to WebUtil.DeleteItems, shows a success or failure toast and rebuilds the grid, so
 * DeleteItems must have run earlier in the same session.
 */
using System;
using System.Collections;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Drawing;
using VelraVio.utilities.eo;
using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using EO.Web;

namespace VelraVio
{
    public class SsoAppList : spCommonPage
    {
        #region controls
        protected HtmlForm form1;
        protected System.Web.UI.WebControls.Label lblPageHeader;
        protected System.Web.UI.WebControls.LinkButton hplNewCustomApp;
        protected System.Web.UI.WebControls.LinkButton btlClose;
        protected EO.Web.Grid GridApps;
        protected EO.Web.ScriptEvent scriptEventCommand;
        protected EO.Web.Dialog Dialog1;
        protected System.Web.UI.WebControls.Button btnConfirm;
        protected System.Web.UI.WebControls.Button btnCancel;
        protected System.Web.UI.WebControls.Image iconurl;
        protected System.Web.UI.WebControls.Label lblMessage;
        #endregion

        #region page load
        protected void Page_Load(object sender, EventArgs e)
        {
            CheckSession(this.GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());

            //just in case settings session to null
            SetCurrentTab(NavigationTabs.m_SSOTab, null, null);

            // Checked on every request, postbacks included, so grid commands and the confirm
            // button are blocked for other roles too.
            if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
            {
                this.WriteRoleViolationAudit(this.GetType().Name, "invalid request");
                Response.Redirect("home.aspx", true);
                return;
            }
            if (!IsPostBack)
            {
                this.hplNewCustomApp.Text = GetSystemMessage("GEN_LabelNewSSOSAML2App");
                // Column 0 gets edit and delete icons built from a format with a {0} placeholder.
                // Columns 1 and 2 get localized headers, and DeleteItems reads the name from
                // column 1.
                this.GridApps.Columns[0].DataFormat = GridActionUtil.BuildGridIconAction(GridActionUtil.EDIT_DELETE_GRID_ACTIONS, "{0}");
                this.GridApps.Columns[0].HeaderText = GetSystemMessage("GEN_LabelGridAction");
                this.GridApps.Columns[1].HeaderText = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxLabelSSOApplications");
                this.GridApps.Columns[2].HeaderText = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxLabelSSOApplicationType");
                // Bound only on first load; later rebinds happen after a confirmed delete.
                BuildSsoAppGrid();
            }
            SetPageTitle();
        }
        #endregion

        #region additional interface methods
        protected void hplNewCustomApp_Click(object sender, EventArgs e)
        {
            // Cleared so that an id stored by an earlier edit is not carried to the detail page.
            Session["SSOAppId"] = null;
            Response.Redirect("ssoappdetail.aspx", true);
        }

        /// <summary>
        /// Handles the grid's row commands. The argument is converted to the application id with
        /// ConvertIdToInt32, and the command name is compared case-insensitively.
        /// </summary>
        protected void scriptEvent_Command(object sender, CommandEventArgs e)
        {
            int ssoPartnerAppId = e.CommandArgument.ToString().ConvertIdToInt32();

            if (e.CommandName.Equals("Edit", StringComparison.OrdinalIgnoreCase))
            {
                // Stored before the lookup, so it stays in session even when the application is
                // not found.
                Session["SSOAppId"] = ssoPartnerAppId;
                Connection conn = new Connection();
                try
                {
                    if (!conn.Connect(false))
                    {
                        DisplayFormErrorMsg(conn.GetLastError(), Color.Red, null);
                        return;
                    }

                    conn.OpenConnection();
                    TableSSOApps sp = GetSsoAppByAppId(conn, ssoPartnerAppId);
                    if (sp == null)
                    {
                        DisplayFormErrorMsg(GetSystemMessage("frmTitleSSOApps_aspxMsgCannotFindApp"), Color.Red, null);
                        return;
                    }
                    // Reached only when the lookup found the application.
                    Response.Redirect("ssoappdetail.aspx", true);
                }
                catch (Exception exc)
                {
                    DisplayFormErrorMsg(exc.Message, Color.Red, null);
                }
                finally
                {
                    conn.CloseConnection();
                }
            }
            else if (e.CommandName.Equals("Delete", StringComparison.OrdinalIgnoreCase))
            {
                DeleteItems(ssoPartnerAppId);
            }
        }

        /// <summary>
        /// Receives the application id from scriptEvent_Command. It finds the grid row with a
        /// matching key, HTML-encodes that row's name into the confirmation text and stops at the
        /// first match. The id is staged whether or not a row matched.
        /// </summary>
        private void DeleteItems(int deviceId)
        {
            ArrayList deletedIds = new ArrayList();
            ArrayList deletedName = new ArrayList();
            ArrayList deletedNameList = new ArrayList();
            // Starts from the DeleteConfirmationMessage template with %1 replaced, then a blank
            // line; names follow, each ending in a line break, because the label renders this text
            // as HTML.
            System.Text.StringBuilder builder = new System.Text.StringBuilder(GetSystemMessage("DeleteConfirmationMessage").Replace("%1", "Sso Application Templates")).Append("<br/><br/>");
            foreach (GridItem item in GridApps.Items)
            {
                if (deviceId == item.Key.ToInt32())
                {
                    builder.Append(HttpUtility.HtmlEncode(Convert.ToString(item.Cells[1].Value))).Append("<br/>");
                    deletedName.Add(item.Cells[1].Value);
                    deletedNameList.Add(item.Cells[1].Value);
                    break;
                }
            }
            deletedIds.Add(deviceId);

            // These session keys are what btnConfirm_Click reads back when the user confirms.
            Session["DeletedDeviceIds"] = deletedIds;
            Session["DeleteDeviceFromPartnerUser"] = true;
            Session["DeleteDeviceAudit"] = deletedNameList;
            this.lblMessage.Text = builder.ToString();
            // Setting the initial state to visible opens the dialog in the response to this
            // postback.
            Dialog1.InitialState = DialogState.Visible;
        }

        protected void btnConfirm_Click(object sender, EventArgs e)
        {
            // The casts rely on DeleteItems having stored both lists earlier; the partner id
            // passed is the current user's.
            if (WebUtil.DeleteItems(DeleteDialogItemEnum.SsoApps, m_ospSession.CurrentUser.PartnerId, (ArrayList)Session["DeletedDeviceIds"], (ArrayList)Session["DeleteDeviceAudit"], false, out string errorMessage, this))
            {
                this.AddToastSuccessMessage(this.Page, this.GetType(), GetSystemMessage("SsoDeleteSaml2AppTemplateSucceeded"));
            }
            else
            {
                this.AddToastErrorMessage(this.Page, this.GetType(), GetSystemMessage("SsoDeleteSaml2AppTemplateFailed"));
            }
            // Rebuilt after either outcome so the grid reflects the current rows.
            BuildSsoAppGrid();
        }

        /// <summary>
        /// Loads every SSO app through WebUtil.BuildAllSsoAppsGridEx and binds the first table of
        /// the returned set. Connection failures and exceptions go to the page error display.
        /// </summary>
        private void BuildSsoAppGrid()
        {
            Connection conn = new Connection();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    DataSet ds = WebUtil.BuildAllSsoAppsGridEx(conn);
                    this.GridApps.DataSource = ds.Tables[0];
                    this.GridApps.DataBind();
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, null);
                }
            }
            catch (Exception exc)
            {
                DisplayFormErrorMsg(exc.Message, Color.Red, null);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        private TableSSOApps GetSsoAppByAppId(Connection conn, int ssoPartnerAppId)
        {
            InterfaceSsoApps ssoApps = new InterfaceSsoApps();
            return ssoApps.GetSsoApps(conn, ssoPartnerAppId);
        }

        private bool DeleteSsoAppByAppId(Connection conn, int deleteSsoAppId)
        {
            InterfaceSsoApps ssoApps = new InterfaceSsoApps();
            return ssoApps.DeleteSsoApps(conn, new[] { deleteSsoAppId });
        }

        private void SetPageTitle()
        {
            this.Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleSSOApps_aspx");
            this.lblPageHeader.Text = GetSystemMessage("frmTitleSSOApps_aspx");
        }
        #endregion

        /// <summary>
        /// Returns to the SSO customisation page; because false is passed, the request is not ended
        /// at the redirect.
        /// </summary>
        protected void btnAction_Close(object sender, EventArgs e)
        {
            Response.Redirect("clientcustomizesso.aspx", false);
        }
    }
}
