/*
 * Lets an admin or super admin choose which dashboard items appear on their own account, using a
 * checkbox grid. On first load the page checks the role, localizes the headers and binds the grid
 * from InterfacePartnerUserDashboard for the current user. On save, the keys of the checked rows
 * go back to the same interface as that user's full selection.
 */
using EO.Web;
using SyleLioClassLib.AuthServerAPI.Database.Interfaces.PartnerUser;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using SyleLioClassLib;

namespace VelraVio
{
    public partial class ManageDashboard : spCommonPage
    {
        #region Event Handlers
        protected void Page_Load(object sender, EventArgs e)
        {
            // The session and role gate runs on every request, including postbacks, before any UI
            // work.
            CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());

            if (!IsPostBack)
            {
                // This second role check runs only on first load; a user who is neither super
                // admin nor admin is audited and sent home.
                if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) &&
                    !SyleLioUserRoleUtility.IsUserAdmin(m_ospSession.CurrentUser))
                {
                    WriteRoleViolationAudit(GetType().Name, "invalid request");

                    Response.Redirect("home.aspx", true);
                    return;
                }

                lblManagePermissions.Text = GetSystemMessage("ManageDashboardPageHeader"); ;
                btnSave.Text = GetSystemMessage("GEN_ButtonUpdate");
                btnClose.Text = GetSystemMessage("GEN_ButtonClose");

                // The column indexes follow the grid's declared order: include checkbox, name,
                // description.
                Grid1.Columns[0].HeaderText = GetSystemMessage("ManageDashboardInclude");
                Grid1.Columns[1].HeaderText = GetSystemMessage("ManageDashboardName");
                Grid1.Columns[2].HeaderText = GetSystemMessage("ManageDashboardDescription");

                BuildGrid();
            }

            SetPageTitle();
        }

        protected void btnClose_Click(object sender, EventArgs e)
        {
            Response.Redirect("home.aspx");
        }

        protected void btnSave_Click(object sender, EventArgs e)
        {
            InterfacePartnerUserDashboard dbInterface = new InterfacePartnerUserDashboard();
            List<int> attachmentIds = new List<int>();
            // Each checked row's Key is parsed as an int id; with nothing checked, an empty array
            // is sent.
            foreach (GridItem gridItem in this.Grid1.CheckedItems)
            {
                int attachmentId = gridItem.Key.ToInt32();
                attachmentIds.Add(attachmentId);
            }
            dbInterface.Update(m_ospSession.CurrentUser.Id, attachmentIds.ToArray());
            AddToastSuccessMessage(this.Page, GetType(), GetSystemMessage("ManageDashboardSaveSucceeded"));
        }

        #endregion Event Handlers

        #region Private Methods

        private void BuildGrid()
        {
            try
            {
                InterfacePartnerUserDashboard dbInterface =
                    new InterfacePartnerUserDashboard();
                Grid1.DataSource =
                    dbInterface.BuildDashboardItemGrid(m_ospSession.CurrentUser.Id);
                Grid1.DataBind();
            }
            catch (Exception exception)
            {
                // Load failures show as a red message in the page's local placeholder and are not
                // rethrown.
                DisplayFormErrorMsg(exception.Message, System.Drawing.Color.Red, phErrorMsgBoxLocal);
            }
        }

        private void SetPageTitle()
        {
            SetCurrentTab(NavigationTabs.m_HomeTab);
        }
        #endregion Private Methods
    }
}
