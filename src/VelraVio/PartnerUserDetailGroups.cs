/*
 * Shows the groups of one partner user in a checkbox grid, where an admin can save the checked set
 * as the user's memberships or delete groups after a confirmation dialog. Page_Load fixes the
 * partner: a super admin may take it from session, and everyone else uses their own. On first load
 * it reads the user id from session and keeps it in view state for postbacks. DeleteItems collects
 * ids into session and opens the dialog, and btnConfirm_Click passes them to WebUtil.DeleteItems
 * and rebuilds the grid. SetDataFields runs on every request and redirects a non-super-admin when
 * the user belongs to another partner.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Text;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using SyleLioClassLib.Database;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Utility;


namespace VelraVio
{
    public class PartnerUserDetailGroups : spCommonPage
    {
        protected UpdateProgress UpdateProgress2;
        protected HtmlForm form1;
        protected ScriptManager ScriptManager1;
        protected UpdatePanel UpdatePanel;
        protected PlaceHolder phErrorMsgBoxLocal;
        protected Label lblPageHeader;
        protected LinkButton btlSave;
        protected LinkButton btlClose;
        protected LinkButton hplDeleteSelected;
        protected EO.Web.Grid GridApps;
        protected EO.Web.ScriptEvent scriptEventCommand;
        protected Button btnAction;
        protected Button btnClose;
        protected EO.Web.Dialog Dialog1;
        protected Button btnConfirm;
        protected Button btnCancel;
        protected System.Web.UI.WebControls.Image iconurl;
        protected Label lblMessage;

        /// <summary>
        /// Partner user whose groups are shown, kept in view state under AssginedPartnerId; at -1
        /// the grid is bound empty.
        /// </summary>
        private int _id = -1;
        /// <summary>
        /// Partner whose groups are read and written; it is recomputed on every request rather than
        /// kept in view state.
        /// </summary>
        private int _partnerId = -1;

        protected void Page_Load(object sender, EventArgs e)
        {
            CheckSession(this.GetType().Name, SyleLioUserRoleUtility.GetAdminRoleApplicationOwnerList());
            SetCurrentTab(NavigationTabs.m_PartnerUserTab, NavigationTabs.m_PartnerUserTabMemberOf);
            // Only a super admin may work on the partner chosen in session; anyone else, or a
            // super admin with nothing in session, gets the partner of their own session.
            if (SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) && Session["FilterPartnerId"] != null)
            {
                _partnerId = (int)Session["FilterPartnerId"];
            }
            if (_partnerId == -1)
            {
                _partnerId = m_ospSession.PartnerId;
            }
            if (!IsPostBack)
            {
                if (Session["FilterPartnerUserId"] != null)
                {
                    // A session value that is not an int is ignored, and _id stays -1.
                    try
                    {
                        _id = (int)Session["FilterPartnerUserId"];
                    }
                    catch
                    {
                    }
                }
                this.ViewState["AssginedPartnerId"] = _id;

                this.hplDeleteSelected.Text = this.GetSystemMessage("GEN_DeleteSelected");
                // The first column header is a select-all checkbox that calls the page script
                // check_all_apps.
                this.GridApps.Columns[0].HeaderText = "<input type=\"checkbox\" onclick=\"check_all_apps();\" />";
                this.GridApps.Columns[1].HeaderText = GetSystemMessage("GEN_LabelGroupName");
                this.GridApps.Columns[2].HeaderText = GetSystemMessage("GEN_LabelGroupDescription");
                // The grid is bound here on first load and again after a confirmed delete.
                this.BuildPartnerUserGroupGrid();
            }
            else
            {
                _id = (int)this.ViewState["AssginedPartnerId"];
            }
            // Runs on every request, so the partner check in SetDataFields also guards postbacks.
            this.SetDataFields();
            this.SetPageTitle();
        }

        protected void btnAction_Click(object sender, EventArgs e)
        {
            Connection conn = new Connection();

            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    // UpdateGroups shows its own error toast on failure, so only success is
                    // toasted here.
                    if (UpdateGroups(conn))
                    {
                        AddToastSuccessMessage(this.Page, this.GetType(), GetSystemMessage("UserGroupUpdateSucceeded"));
                    }
                }
                else
                {
                    // A failed connection gets the generic update-failure toast, not the
                    // connection's error text.
                    AddToastErrorMessage(this.Page, this.GetType(), GetSystemMessage("UserGroupUpdateFailed"));
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, System.Drawing.Color.Red);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        protected void btnAction_Close(object sender, EventArgs e)
        {
            // endResponse false lets the rest of this request run after the redirect is set.
            this.Response.Redirect("partneruserdetail.aspx", false);
        }

        protected void btnConfirm_Click(object sender, EventArgs e)
        {
            string cmdMsg;
            // The ids come from the session entry DeleteItems wrote when it opened the dialog; the
            // grid is rebuilt whatever the outcome.
            if (WebUtil.DeleteItems(DeleteDialogItemEnum.Groups, this._partnerId, (ArrayList)Session["DeletedGroupIds"],
                (ArrayList)Session["DeleteDeviceAudit"], false, out cmdMsg, this))
            {
                AddToastSuccessMessage(this.Page, this.GetType(), GetSystemMessage("UserGroupDeleteSucceeded"));
            }
            else
            {
                AddToastErrorMessage(this.Page, this.GetType(), GetSystemMessage("UserGroupDeleteFailed"));
            }
            BuildPartnerUserGroupGrid();
        }

        protected void hplDeleteSelected_Click(object sender, EventArgs e)
        {
            DeleteItems();
        }

        protected void scriptEvent_Command(object sender, CommandEventArgs e)
        {
            // Row commands carry the group key; a Delete whose id converts to 0 is ignored, and
            // other command names do nothing.
            int id = e.CommandArgument.ToString().ToInt32();
            if (e.CommandName.Equals("Delete", StringComparison.OrdinalIgnoreCase))
            {
                if (id == 0)
                {
                    return;
                }
                DeleteItems(id);
            }
        }

        public void BuildPartnerUserGroupGrid()
        {
            Connection conn = new Connection();

            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    DataSet ds = new DataSet();
                    // Without a user id an empty table is bound, so the grid shows no rows.
                    if (_id != -1)
                    {
                        ds = WebUtil.BuildPartnerUserGroupsGridEx(conn, _partnerId, _id);
                    }
                    else
                    {
                        ds.Tables.Add();
                    }
                    GridApps.DataSource = ds.Tables[0];
                    GridApps.DataBind();
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, System.Drawing.Color.Red);
            }
            finally
            {
                conn.CloseConnection();
            }
        }
        /// <summary>
        /// Prepares the confirmation dialog but deletes nothing. With groupId it targets that one
        /// row, otherwise every checked row, and it stores the ids in session for btnConfirm_Click.
        /// With no checked rows and no groupId it only shows an error.
        /// </summary>
        private void DeleteItems(int? groupId = null)
        {
            if (GridApps.CheckedItems.Length == 0 && (!groupId.HasValue))
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleAudit_aspxMsgNoItemsChecked"),
                    System.Drawing.Color.Red, phErrorMsgBoxLocal, false);
                return;
            }

            ArrayList Ids = new ArrayList();
            StringBuilder deleteMessage = new StringBuilder(GetSystemMessage("DeleteConfirmationMessage")
                .Replace("%1", "groups")).Append("<br/><br/>");
            // count starts at -1 and is raised before use, so the first ten checked rows (count 0
            // to 9) are listed by their third-column text, and the eleventh adds one overflow line
            // with the remainder: with 14 checked, 10 names and a remainder of 4. The Replace at
            // count 10 runs over the whole message built so far.
            int count = -1;
            int totalCount = GridApps.CheckedItems.Length;
            foreach (EO.Web.GridItem d in GridApps.CheckedItems)
            {
                // A row's own delete icon names the one group to delete; the checked rows are left out.
                if (groupId.HasValue)
                {
                    break;
                }
                count++;
                Ids.Add(((object)d.Key).ToInt32());
                if (count < 10)
                {
                    // Names are HTML-encoded because the label renders the message as markup with
                    // <br/> breaks.
                    deleteMessage.Append(Server.HtmlEncode(Convert.ToString(d.Cells[2].Value))).Append("<br/>");
                }
                else if (count == 10)
                {
                    deleteMessage.Append(GetSystemMessage("ConfirmationOverflowMessage")).
                        Append("<br/>").Replace("%1", (totalCount - count).ToString());
                }
            }
            // The single id is added even when no grid row has that key; in that case the message
            // simply lacks a name.
            if (Ids.Count == 0 && groupId.HasValue)
            {
                foreach (EO.Web.GridItem i in GridApps.Items)
                {
                    if (groupId == ((object)i.Key).ToInt32())
                    {
                        deleteMessage.Append(Server.HtmlEncode(Convert.ToString(i.Cells[2].Value))).Append("<br/>");
                        break;
                    }
                }
                Ids.Add(groupId);
            }
            if (Ids.Count == 0)
            {
                deleteMessage = new StringBuilder(GetSystemMessage("DeleteNoItemsSelected")
                    .Replace("%1", "groups"));
            }

            // The ids replace any earlier list in session, and the dialog is made visible in this
            // response.
            Session["DeletedGroupIds"] = Ids;
            lblMessage.Text = deleteMessage.ToString();
            Dialog1.InitialState = EO.Web.DialogState.Visible;
        }

        private void SetDataFields()
        {
            Connection conn = new Connection();
            InterfacePartnerUser InterfacePartnerUser = new InterfacePartnerUser();

            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    // Loaded on every request for the header; a super admin may view users of any
                    // partner, while others are redirected when the user's partner differs from
                    // _partnerId.
                    TablePartnerUser pUser = InterfacePartnerUser.GetPartnerUser(conn, _id);
                    if (pUser != null)
                    {
                        if ((!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser)) && pUser.PartnerId != _partnerId)
                        {
                            Response.Redirect("partnerusers.aspx", true);
                            return;
                        }
                        string fullusername = Util.CreateFullUserName(pUser.FirstName, pUser.LastName, " ", false);
                        this.lblPageHeader.Text = this.GetSystemMessage("frmTitlePartnerUserDetail_aspxLabelMemeberGroups")
                            .Replace("%1", fullusername);
                    }
                    else
                    {
                        DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserGroupDetailUpdate_aspxLabelUserNotFound"), System.Drawing.Color.Red);
                    }
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, System.Drawing.Color.Red);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        private void SetPageTitle()
        {
            // The title and button captions are set on every request.
            this.Title = this.GetSystemMessage("frmTitlePrefix") + " :: " + this.GetSystemMessage("GEN_LabelGroups");
            this.btnClose.Text = this.GetSystemMessage("GEN_ButtonClose");
            this.btnAction.Text = this.GetSystemMessage("GEN_ButtonUpdate");
            this.btlSave.Text = this.GetSystemMessage("GEN_ButtonUpdate");
            this.btlClose.Text = this.GetSystemMessage("GEN_ButtonClose");
        }

        /// <summary>
        /// Sends the keys of all checked rows in one call for this partner and user: the whole
        /// checked set, with unchecked rows simply absent from the list. On failure it shows an
        /// error toast and returns false, and the caller shows the success toast only on true.
        /// </summary>
        protected bool UpdateGroups(Connection conn)
        {
            ArrayList idList = new ArrayList();
            foreach (EO.Web.GridItem v in GridApps.CheckedItems)
            {
                idList.Add(v.Key.ToString().ConvertIdToInt32());
            }
            InterfacePartnerGroupsUsers grOps = new InterfacePartnerGroupsUsers();
            bool retval = grOps.UpdateAllPartnerUserGroups(conn, this._partnerId, this._id, idList);
            if (!retval)
            {
                AddToastErrorMessage(this.Page, this.GetType(), GetSystemMessage("UserGroupUpdateFailed"));
            }
            return retval;
        }
    }
}
