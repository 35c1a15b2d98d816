/*
 * Lists the SSO roles of one partner in a grid whose rows offer edit, delete and copy icons. The
 * edit, new and copy commands hand the role id to the detail page through the FilterPartnerRoleId
 * and FilterPartnerCopy session keys. Deleting takes two requests: DeleteItems stores the chosen
 * ids and names in session and opens Dialog1, then btnConfirm_Click passes those session lists to
 * WebUtil.DeleteItems and rebuilds the grid.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using EO.Web;

using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Enums;

using VelraVio.utilities.eo;

namespace VelraVio
{
    public partial class ClientSsoRoles : spCommonPage
    {
        private int _partnerId = -1;

        protected void Page_Load(object sender, System.EventArgs e)
        {
            // ensure user is logged in
            CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());

            // Super admins may change the selected partnerId to edit another partner
            if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
            {
                _partnerId = m_ospSession.PartnerId;
            }
            // If Super admin, use the partnerId selected in the session
            else if (Session["FilterPartnerId"] != null)
            {
                // The unboxing cast assumes the session filter holds an int.
                _partnerId = (int)Session["FilterPartnerId"];
            }
            // else write a role violation audit and go home
            else
            {
                // Unlike the detail page, a super admin with no partner selected is not allowed to
                // stay here.
                WriteRoleViolationAudit(GetType().Name, "invalid request");
                // Passing true ends the response at once; the return only stops the compiler's
                // flow.
                Response.Redirect("home.aspx", true);
                return;
            }

            if (IsPostBack == false)
            {
                // Initial conditions.
                Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleClientSSORoles_aspx");
                this.SetCurrentTab(NavigationTabs.m_SSOTab, NavigationTabs.m_SSOTabRoles);

                lblPageHeader.Text = GetSystemMessage("GEN_LabelSSOClientRoles");
                hplNew.Text = GetSystemMessage("GEN_LabelNew");
                hplDeleteSelected.Text = GetSystemMessage("GEN_DeleteSelected");
                /////////////////////////////
                // Build the Grid header's //
                Grid1.Columns[0].HeaderText = "<input type=\"checkbox\" onclick=\"check_all();\" />";
                // The action column shows edit, delete and copy icons, with "{0}" filled from the
                // row's bound value.
                Grid1.Columns[1].DataFormat = GridActionUtil.BuildGridIconAction(GridActionUtil.EDIT_DELETE_COPY_GRID_ACTIONS, "{0}");
                Grid1.Columns[1].HeaderText = GetSystemMessage("GEN_LabelGridAction");
                Grid1.Columns[2].HeaderText = GetSystemMessage("GEN_LabelClientSSORoleName");
                Grid1.Columns[3].HeaderText = GetSystemMessage("GEN_LabelClientSSORoleDescription");
                /////////////////////////////
                BuildGrid();
            }
        }

        #region Protected Methods

        protected void btnConfirm_Click(object sender, EventArgs e)
        {
            string _error;
            // The two session lists are the ones DeleteItems stored when it opened the confirm
            // dialog.
            if (WebUtil.DeleteItems(DeleteDialogItemEnum.ClientSsoRole, _partnerId, (ArrayList)Session["DeletedRoleIds"], (ArrayList)Session["DeleteDeviceAudit"], false, out _error, this))
            {
                AddToastSuccessMessage(Page, GetType(), GetSystemMessage("RoleDeleteSucceeded"));
            }
            else
            {
                AddToastErrorMessage(Page, GetType(), GetSystemMessage("RoleDeleteFailed"));
            }
            // Sync the Grid
            BuildGrid();
        }

        protected void hplDeleteSelected_Click(object sender, EventArgs e)
        {
            DeleteItems();
        }

        protected void scriptEvent_Command(object sender, CommandEventArgs e)
        {
            // The command argument is parsed as the role id.
            int _pId = e.CommandArgument.ToString().ToInt32();
            // edit or new role
            if (e.CommandName.Equals("Edit", StringComparison.OrdinalIgnoreCase) ||
                e.CommandName.Equals("New", StringComparison.OrdinalIgnoreCase))
            {
                // New and Edit take the same path; the detail page reads this id when no Id is in
                // the query string.
                Session["FilterPartnerRoleId"] = _pId;
                Response.Redirect("clientssoroledetail.aspx", true);
            }
            else if (e.CommandName.Equals("Copy", StringComparison.OrdinalIgnoreCase))
            {
                // The detail page clears this flag as soon as it reads it.
                Session["FilterPartnerCopy"] = true;
                Session["FilterPartnerRoleId"] = _pId;
                Response.Redirect("clientssoroledetail.aspx", true);
            }
            // remove role
            else if (e.CommandName.Equals("Delete", StringComparison.OrdinalIgnoreCase))
            {
                // An id of 0 names no role, so nothing is deleted.
                if (_pId == 0) return;
                // confirm delete
                DeleteItems(_pId);
            }
        }
        #endregion

        #region Private Methods

        private void BuildGrid()
        {
            var _conn = new Connection();
            try
            {
                if (_conn.Connect(false))
                {
                    _conn.OpenConnection();
                    var _dataSet = WebUtil.BuildClientSsoRolesGridEx(_conn, _partnerId);
                    Grid1.DataSource = _dataSet.Tables[0];
                    Grid1.DataBind();
                }
                else
                {
                    DisplayFormErrorMsg(_conn.GetLastError(), Color.Red,
                        (PlaceHolder)null,
                        false);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red,
                    (PlaceHolder)null,
                    false);
            }
            finally
            {
                _conn.CloseConnection();
            }
        }

        /// <summary>
        /// Builds the delete confirmation message and opens the confirm dialog
        /// </summary>
        private void DeleteItems(int? roleId = null)
        {
            // An error is shown only when no rows are checked and no single role was named.
            if (Grid1.CheckedItems.Length == 0 && !roleId.HasValue)
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleAudit_aspxMsgNoItemsChecked"), Color.Red, phErrorMsgBoxLocal);
                return;
            }

            // Create a confirmation message with delete items enlisted
            var _devicesDeleted = new ArrayList();
            var _deviceNamesDeleted = new ArrayList();
            // The %1 in the confirmation text is replaced with the word roles.
            var _confirmUserDeleteBody = new StringBuilder(GetSystemMessage("DeleteConfirmationMessage").Replace("%1", "roles")).Append("<br/><br/>");
            var _maxItems = 10;
            var _itemIdx = -1;
            var _count = Grid1.CheckedItems.Length;

            // Every checked id and name is collected, but only the first ten names are listed;
            // with 14 checked, ten names are shown and then the overflow line with %1 set to 4.
            foreach (GridItem item in Grid1.CheckedItems)
            {
                // A row's own delete icon names the one role to delete; the checked rows are left out.
                if (roleId.HasValue)
                {
                    break;
                }
                _itemIdx++;
                _deviceNamesDeleted.Add(item.Cells[2].Value);
                _devicesDeleted.Add(item.Key.ToInt32());
                if (_itemIdx < _maxItems)
                {
                    // Names are HTML-encoded because lblMessage renders its text as HTML next to
                    // the br tags.
                    _confirmUserDeleteBody.Append(HttpUtility.HtmlEncode(Convert.ToString(item.Cells[2].Value))).Append("<br/>");
                }
                else if (_itemIdx == _maxItems)
                {
                    _confirmUserDeleteBody.Append(GetSystemMessage("ConfirmationOverflowMessage")).Append("<br/>").Replace("%1", (_count - _itemIdx).ToString());
                }
            }
            // For a single role, its name comes from the matching grid row; the id is added even
            // if no row matches.
            if (_devicesDeleted.Count == 0 && roleId.HasValue)
            {
                foreach (var gridItem in Grid1.Items)
                {
                    if (roleId == ((GridItem)gridItem).Key.ToInt32())
                    {
                        _confirmUserDeleteBody.Append(HttpUtility.HtmlEncode(Convert.ToString(((GridItem)gridItem).Cells[2].Value))).Append("<br/>");
                        _deviceNamesDeleted.Add(((GridItem)gridItem).Cells[2].Value);
                        break;
                    }
                }

                _devicesDeleted.Add(roleId);
            }

            // Kept in session because the confirm button posts back in a separate request that
            // needs the same lists.
            Session["DeletedRoleIds"] = _devicesDeleted;
            Session["DeleteDeviceAudit"] = _deviceNamesDeleted;

            lblMessage.Text = _confirmUserDeleteBody.ToString();

            // Opens the dialog; nothing is deleted until btnConfirm_Click runs.
            Dialog1.InitialState = DialogState.Visible;
        }
        #endregion
    }
}
