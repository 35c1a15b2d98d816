/*
 * Lists an admin's user groups in a grid, with paging, edit links and confirmed deletion. Every
 * request first checks the session role and works out which partner's groups to show: a non-super
 * admin is held to their own partner, and a super admin uses the partner stored in session by the
 * partner dropdown. Deleting takes two requests. DeleteItems stores the chosen ids and names in
 * session and opens the dialog, and the Confirm button's postback reads them back and deletes.
 * Before a redirect to the detail page, the grid's page index is saved in session, and BuildGrid
 * restores it once and then clears it.
 */
using System;
using System.Drawing;
using System.Text;
using System.Collections;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using EO.Web;
using SyleLioClassLib.Utility;
using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.SessionVariable;
using VelraVio.utilities.eo;

namespace VelraVio
{
    public class GroupList : spCommonPage
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        protected System.Web.UI.WebControls.PlaceHolder phErrorMsgBoxLocal;
        protected System.Web.UI.WebControls.Label lblPageHeader;
        protected System.Web.UI.WebControls.HyperLink hplNew;
        protected System.Web.UI.WebControls.LinkButton btlClose;
        protected System.Web.UI.WebControls.LinkButton hplDeleteSelected;
        protected System.Web.UI.WebControls.Label lblClient;
        protected System.Web.UI.WebControls.DropDownList ddlClient;
        protected EO.Web.Grid Grid1;
        protected EO.Web.ScriptEvent scriptEventCommand;
        protected EO.Web.Dialog Dialog1;
        protected System.Web.UI.WebControls.Button btnConfirm;
        protected System.Web.UI.WebControls.Button btnCancel;
        protected System.Web.UI.WebControls.Image iconurl;
        protected System.Web.UI.WebControls.Label lblMessage;

        /// <summary>
        /// A new page instance is made for each request, so this starts at -1 every time. Page_Load
        /// must set it before any postback handler reads it, and ASP.NET raises Load before control
        /// events.
        /// </summary>
        int _partnerId = -1;

        protected void Page_Load(object sender, EventArgs e)
        {
            #region SESSION Validation

            // Runs on every request, postbacks included, so every handler below runs only after
            // this role check.
            this.CheckSession(GetType().Name,
                SyleLioUserRoleUtility.GetAdminRoleApplicationOwnerList());

            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleGroups_aspx");

            SetCurrentTab(NavigationTabs.m_PartnerUserTab, NavigationTabs.m_GroupTabNew);

            // This is recomputed on every request rather than kept in view state, so the postback
            // branch below can rely on it.
            IsSuperAdmin = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser);

            #endregion

            if (IsPostBack == false)
            {
                this.lblPageHeader.Text = GetSystemMessage("GEN_LabelGroups");

                // This session read is followed by the role check below, which for a non-super
                // admin overwrites the result with their own partner.
                if (Session[SessionVariableName.FilterPartnerId] != null)
                {
                    _partnerId = (int)Session[SessionVariableName.FilterPartnerId];
                }

                if (IsSuperAdmin == false)
                {
                    _partnerId = m_ospSession.PartnerId;
                }

                else
                {
                    if (Session[SessionVariableName.FilterPartnerId] != null)
                    {
                        _partnerId = (int)Session[SessionVariableName.FilterPartnerId];
                    }
                }

                if (IsSuperAdmin == true)
                {
                    this.lblClient.Text = GetSystemMessage("GEN_LabelPartner");
                    // Only super admins get the partner dropdown, loaded after _partnerId is known
                    // so it can be preselected.
                    LoadPartners();
                }

                btlClose.Text = GetSystemMessage("GEN_ButtonClose");
                hplDeleteSelected.Text = GetSystemMessage("GEN_DeleteSelected");

                // The header checkbox calls a client-side check_all function to tick every row's
                // checkbox in column 0.
                Grid1.Columns[0].HeaderText = @"<input type=""checkbox"" onclick=""check_all();"" />";
                // Column 1 shows the edit and delete icons, and "{0}" takes each row's value for
                // use in the icon actions.
                this.Grid1.Columns[1].DataFormat = GridActionUtil.BuildGridIconAction(GridActionUtil.EDIT_DELETE_GRID_ACTIONS, "{0}");
                Grid1.Columns[1].HeaderText = GetSystemMessage("GEN_LabelGridAction");
                Grid1.Columns[2].HeaderText = GetSystemMessage("GEN_LabelGroupName");
                Grid1.Columns[3].HeaderText = GetSystemMessage("GEN_LabelGroupDescription");
                Grid1.Columns[4].HeaderText = GetSystemMessage("GEN_LabelGroupUserCount");

                BuildGrid();
            }
            else
            {
                // On postback a super admin's partner comes only from session, not from the dropdown
                // or view state. A non-super admin is pinned to their own partner.
                if (IsSuperAdmin == false)
                {
                    _partnerId = m_ospSession.PartnerId;
                }
                else if (Session[SessionVariableName.FilterPartnerId] != null)
                {
                    _partnerId = (int)Session[SessionVariableName.FilterPartnerId];
                }
            }
        }

        protected void btnAction_Close(object sender, EventArgs e)
        {
            // Passing false lets the request finish normally instead of ending the response at
            // once.
            Response.Redirect("~/partnerusers.aspx", false);
        }

        protected void btnConfirm_Click(object sender, System.EventArgs e)
        {
            string strErrorMsg = string.Empty;

            // The id and name lists were stored in session by DeleteItems on the postback that
            // opened the dialog. _partnerId has already been set by Page_Load's postback branch.
            bool bRet = WebUtil.DeleteItems(DeleteDialogItemEnum.Group,
                                            _partnerId,
                                            (ArrayList)Session[SessionVariableName.DeletedGroupIds],
                                            (ArrayList)Session[SessionVariableName.DeleteDeviceAudit],
                                            false,
                                            out strErrorMsg,
                                            this);

            if (bRet == true)
            {
                AddToastSuccessMessage(this.Page, this.GetType(), GetSystemMessage("GroupDeleteSucceeded"));
            }
            else
            {

                AddToastErrorMessage(this.Page, this.GetType(), GetSystemMessage("GroupDeleteFailed"));
            }

            // The grid is rebuilt whether or not the delete worked, so deleted groups drop out of
            // the list.
            BuildGrid();
        }

        protected void ddlClient_SelectedIndexChanged(object sender, EventArgs e)
        {
            _partnerId = ddlClient.SelectedValue.ToInt32();
            // Storing the choice in session is what makes later postbacks, such as a delete
            // confirmation, use this partner. Page_Load reads only session, not the dropdown.
            Session[SessionVariableName.FilterPartnerId] = _partnerId;
            BuildGrid();
        }

        protected void hplDeleteSelected_Click(object sender, EventArgs e)
        {
            DeleteItems();
        }

        protected void scriptEvent_Command(object sender, CommandEventArgs e)
        {
            int groupId = e.CommandArgument.ToString().ToInt32();
            // Saved before any redirect so that BuildGrid can return the grid to the same page
            // afterwards.
            Session[SessionVariableName.GroupsCurrentPage] = Grid1.CurrentPage;

            // Edit and New are matched ignoring case, but Delete below uses the default ordinal,
            // case-sensitive match.
            if (e.CommandName.Equals(CommonConstants.Edit, StringComparison.OrdinalIgnoreCase) ||
                e.CommandName.Equals(CommonConstants.New, StringComparison.OrdinalIgnoreCase))
            {
                Session[SessionVariableName.FilterGroupId] = groupId;
                // Passing true ends the response here, so nothing after this line runs for Edit or
                // New.
                Response.Redirect("groupdetail.aspx", true);
            }
            else if (e.CommandName.Equals(CommonConstants.Delete))
            {
                DeleteItems(groupId);
            }
        }

        private void BuildGrid()
        {
            Connection conn = new Connection();

            try
            {
                if (conn.Connect() == true)
                {
                    conn.OpenConnection();

                    // Checks the role again rather than using IsSuperAdmin. A non-super admin
                    // always sees their session partner's groups, whatever _partnerId holds.
                    if (SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) == false)
                    {
                        DataSet ds = WebUtil.BuildPartnerGroupsGridEx(conn, m_ospSession.PartnerId);
                        Grid1.DataSource = ds.Tables[0];
                        Grid1.DataBind();
                    }
                    else // Super admin selects group by partner
                    {
                        DataSet ds = WebUtil.BuildPartnerGroupsGridEx(conn, _partnerId);
                        Grid1.DataSource = ds.Tables[0];
                        Grid1.DataBind();
                    }

                    // The saved page is applied once and then cleared, so later rebuilds on the
                    // same visit keep the grid's own paging.
                    if (Session[SessionVariableName.GroupsCurrentPage] != null)
                    {
                        Grid1.CurrentPage = (int)Session[SessionVariableName.GroupsCurrentPage];
                        WebUtil.AdjustSavedPageSize(Grid1);
                        Session[SessionVariableName.GroupsCurrentPage] = null;
                    }
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red);
            }
            finally
            {
                // Runs on success, on a failed connect and on an exception alike, so the
                // connection is always closed.
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// groupId is set when a row's own delete icon was clicked, and is null for the Delete
        /// Selected link.
        /// </summary>
        private void DeleteItems(int? groupId = null)
        {
            // The message appears only when there is no checked row and no single-row id, and the
            // dialog stays closed.
            if (Grid1.CheckedItems.Length == 0 && groupId == null)
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleAudit_aspxMsgNoItemsChecked"),
                                     Color.Red,
                                     phErrorMsgBoxLocal);
                return;
            }

            ArrayList alMembershipIds = new ArrayList();
            ArrayList alMembershipAudit = new ArrayList();

            // The confirmation text starts with the localized template, where "groups" replaces
            // %1, followed by a blank line before the names.
            StringBuilder sb = new StringBuilder(GetSystemMessage("DeleteConfirmationMessage").
                                                Replace("%1", "groups"))
                                                .Append("<br/><br/>");

            // The counter starts at -1 so the first checked row is index 0. Every checked row is
            // queued; the first ten are listed and the eleventh reports the rest: with 25
            // checked, 10 names are shown and the overflow line reports 25 - 10 = 15.
            int iOverflowCount = -1;
            int iTotalCnt = Grid1.CheckedItems.Length;

            foreach (GridItem item in Grid1.CheckedItems)
            {
                // A row's own delete icon names the one group to delete; the checked rows are left out.
                if (groupId != null)
                {
                    break;
                }
                iOverflowCount++;
                // Each row's key is its group id, and cells[2] holds the group name, which is kept
                // for the audit list.
                alMembershipIds.Add(item.Key.ToInt32());
                alMembershipAudit.Add(item.Cells[2].Value);

                if (iOverflowCount < 10)
                {
                    sb.Append(HttpUtility.HtmlEncode(Convert.ToString(item.Cells[2].Value))).Append("<br/>");
                }
                else if (iOverflowCount == 10)
                {
                    // The Replace runs over the whole builder, but the header's %1 was already
                    // replaced, so only the overflow line's placeholder changes.
                    sb.Append(GetSystemMessage("ConfirmationOverflowMessage")).Append("<br/>")
                        .Replace("%1", (iTotalCnt - iOverflowCount).ToString());
                }
            }

            // The single-row path deletes only the row whose delete icon was clicked, whether or not
            // other rows are checked.
            if (alMembershipIds.Count == 0 && groupId != null)
            {
                foreach (GridItem item in Grid1.Items)
                {
                    if (groupId == item.Key.ToInt32())
                    {
                        sb.Append(HttpUtility.HtmlEncode(Convert.ToString(item.Cells[2].Value))).Append("<br/>");
                        alMembershipAudit.Add(item.Cells[2].Value);
                        break;
                    }
                }

                alMembershipIds.Add(groupId);
            }

            if (alMembershipIds.Count == 0)
            {
                // The confirmation text is replaced by a no-selection message, and hiding Confirm
                // leaves the dialog purely informational.
                sb = new StringBuilder(GetSystemMessage("DeleteNoItemsSelected").
                                                Replace("%1", "groups"));
                btnConfirm.Visible = false;
            }
            else
            {
                btnConfirm.Visible = true;
            }

            // Both lists replace any earlier selection in session. btnConfirm_Click reads them on
            // the next postback.
            Session[SessionVariableName.DeletedGroupIds] = alMembershipIds;
            Session[SessionVariableName.DeleteDeviceAudit] = alMembershipAudit;
            lblMessage.Text = sb.ToString();
            // Makes the dialog open when this response renders. The delete waits for the Confirm
            // button.
            Dialog1.InitialState = DialogState.Visible;
        }

        private void LoadPartners()
        {
            Connection conn = new Connection();

            try
            {
                if (conn.Connect() == true)
                {
                    conn.OpenConnection();

                    // Fills the partner dropdown using the same connection, with _partnerId passed
                    // as the current partner.
                    SyleLioControlUtility.PopulatePartner(conn, ddlClient, _partnerId, false);
                }
                else
                {
                    // A failed connect shows the connection's last error in red instead of
                    // throwing, and the dropdown stays unfilled.
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red);
            }
            finally
            {
                conn.CloseConnection();
            }
        }
    }
}
