using VelraVio.utilities.eo;
using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Text;
using System.Web.Configuration;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace VelraVio
{
    /// <summary>
    /// Class for handling the list of clients.
    /// </summary>
    public partial class ClientList : spCommonPage
    {
        #region PRIVATE CONSTANTS

        /// <summary>
        /// The maximum number of items to display in the delete message.
        /// </summary>
        public const int MaxItemsDeleteMessage = 15;

        #endregion


        #region PRIVATE FIELDS

        /// <summary>
        /// The filter company name.
        /// </summary>
        private String _filterCompanyName = String.Empty;

        #endregion


        #region PRIVATE UTILITIES

        /// <summary>
        /// Builds the grid.
        /// </summary>
        private void BuildGrid()
        {
            Connection conn = new Connection();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();  // open the db connection

                    DataSet ds = WebUtil.BuildClientGridEx(conn, _filterCompanyName, this);

                    // sets the datasource for the grid
                    Grid1.DataSource = ds.Tables[0];
                    Grid1.DataBind();

                    // A saved page index from scriptEvent_Command is restored once and then
                    // cleared, so later rebuilds start from the grid's default page.
                    if (Session["ClientsCurrentPage"] != null)
                    {
                        // Page index and saved size are applied after DataBind so that they act on
                        // the rows just bound.
                        Grid1.CurrentPage = Convert.ToInt32(Session["ClientsCurrentPage"]);
                        WebUtil.AdjustSavedPageSize(Grid1);

                        Session["ClientsCurrentPage"] = null;
                    } 
                }
                else
                {
                    AddToastErrorMessage(
                        this.Page,
                        this.GetType(),
                        GetSystemMessage("GetAccountsFailed"));
                }
            }
            catch (Exception )
            {
                AddToastErrorMessage(
                    this.Page,
                    this.GetType(),
                    GetSystemMessage("GetAccountsFailed"));
            }
            finally
            {
                // Runs even when Connect fails or the build throws, so CloseConnection must
                // tolerate a connection that never opened.
                conn.CloseConnection();  // close the connection
            }
        }

        /// <summary>
        /// Opens the delete confirmation dialog for the checked grid rows, or for the single row
        /// given by partnerId alone. The ids and names go into session so that
        /// btnConfirm_Click can act on them after the next postback.
        /// </summary>
        private void DeleteItems(int? partnerId = null)
        {
            // With no checked rows and no partnerId there is nothing to confirm, so only an error
            // message is shown and the dialog stays hidden.
            if (Grid1.CheckedItems.Length == 0 && !partnerId.HasValue)
            {
                DisplayFormErrorMsg(
                       GetSystemMessage("frmTitleAudit_aspxMsgNoItemsChecked"),
                       System.Drawing.Color.Red,
                       phErrorMsgBoxLocal);
            }
            else
            {
                var ids = new ArrayList();
                var deleteList = new ArrayList();
                var message = new StringBuilder(
                    GetSystemMessage("DeleteConfirmationMessage").Replace("%1", "accounts")).Append("<br/><br/>");
                // Starts at -1 so that the first row increments it to 0. It then counts the rows
                // already taken, and the name list caps at MaxItemsDeleteMessage names.
                var i = -1;

                // Read once before the loop so that the overflow count uses the full number of
                // checked rows, not only the rows visited.
                int checkedItemsLength = Grid1.CheckedItems.Length;

                foreach (var item in Grid1.CheckedItems)
                {
                    // A row's own delete icon names the one account to delete; the checked rows are left out.
                    if (partnerId.HasValue)
                    {
                        break;
                    }
                    i++; 
                    // Ids and names collected here are the rows actually deleted on confirm.
                    ids.Add(item.Key.ToInt32());
                    deleteList.Add(item.Cells[2].Value);
                    if (i < MaxItemsDeleteMessage)
                        message.Append(Server.HtmlEncode(Convert.ToString(item.Cells[2].Value))).Append("<br/>");
                    else if (i == MaxItemsDeleteMessage)
                    {
                        // On the sixteenth checked row (i == 15) the overflow text is appended and
                        // the loop goes on collecting ids. The remaining count includes that row,
                        // so with 20 checked the text reads 5. ids and deleteList hold every
                        // checked row. Replace acts on the whole message so far,
                        // so any "%1" still in it is filled with the count.
                        message.Append(GetSystemMessage("ConfirmationOverflowMessage")).Append("<br/>").Replace("%1", (checkedItemsLength - i).ToString());
                        continue;
                    }
                }

                // A per-row Delete command deletes only its own row, whether or not rows are checked.
                // The name is found by scanning the current page of the grid. If the key is not on that
                // page, the id is still added with no name shown.
                if (ids.Count == 0 && partnerId.HasValue)
                {
                    foreach (EO.Web.GridItem item in Grid1.Items)
                    {
                        if (partnerId == item.Key.ToInt32())
                        {
                            message.Append(Server.HtmlEncode(Convert.ToString(item.Cells[2].Value))).Append("<br/>");
                            deleteList.Add(item.Cells[2].Value);
                            break;
                        }
                    }
                    ids.Add(partnerId);
                }

                // These two lists must stay in step with Session["PartnerId"], since the confirm
                // handler casts all three without null checks.
                Session["DeletedPartnerIds"] = ids;
                Session["DeleteDeviceAudit"] = deleteList;

                lblMessage.Text = message.ToString();
                // The dialog only becomes visible here. The delete itself waits for
                // btnConfirm_Click.
                this.Dialog1.InitialState = EO.Web.DialogState.Visible;
            }
        }

        #endregion


        #region PAGE EVENTS       

        /// <summary>
        /// Handles the load event for the page. Retrieves current records
        /// from the database and updates display.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            CheckSession(this.GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());

            // Admin roles pass CheckSession, but this page also requires super admin. Other admins
            // are audited and sent to home.aspx.
            if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
            {
                WriteRoleViolationAudit(GetType().Name, String.Empty);
                Response.Redirect("home.aspx");
                return;
            }

            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleClients_aspx");

            SetCurrentTab(
                NavigationTabs.m_ClientTab,
                null,
                null);

            lblPageHeader.Text = GetSystemMessage("GEN_LabelClients");

            hplWizard.Text = GetSystemMessage("GEN_LabelClientWizard");

            hplBroadcast.Text = GetSystemMessage("GEN_LabelBroadcastMessage");

            lblUserFilter.Text = GetSystemMessage("frmTitleClients_aspx_aspxLabelFilterUsers");

            hplDeleteSelected.Text = GetSystemMessage("GEN_DeleteSelected");

            if (!this.IsPostBack)
            {
                // The filter survives postbacks through ViewState, because the private field
                // resets on every request.
                ViewState["FilterCompanyName"] = _filterCompanyName;

                Grid1.Columns[0].HeaderText = "<input type=\"checkbox\" onclick=\"check_all();\" />";

                Grid1.Columns[1].DataFormat = GridActionUtil.BuildGridIconAction(GridActionUtil.EDIT_DELETE_USERS_IMPORT_GRID_ACTIONS, "{0}");

                Grid1.Columns[1].HeaderText = GetSystemMessage("GEN_LabelGridAction");
                Grid1.Columns[2].HeaderText = GetSystemMessage("GEN_LabelClientName");
                Grid1.Columns[3].HeaderText = GetSystemMessage("GEN_LabelClientDomainName");
                Grid1.Columns[4].HeaderText = GetSystemMessage("GEN_LabelLicenseType");
                Grid1.Columns[5].HeaderText = GetSystemMessage("GEN_LabelLastUpdated");
                Grid1.Columns[5].DataFormat = m_ospSession.DateTimeGridColumnDataFormat;

                // build the grid
                BuildGrid();

            }
            else
            {
                // Restores the filter before any event handler can call BuildGrid with an empty
                // filter.
                _filterCompanyName = (String)ViewState["FilterCompanyName"];
            }
        }

        #endregion

        #region Control Events

        protected void btnConfirm_Click(object sender, EventArgs e)
        {
            var errorMessage = String.Empty;
            // Session["PartnerId"] is set by the per-row Delete command, and to 0 by the bulk
            // delete.
            bool success = WebUtil.DeleteItems(
                DeleteDialogItemEnum.PartnerClient,
                (int)Session["PartnerId"],
                (ArrayList)Session["DeletedPartnerIds"],
                (ArrayList)Session["DeleteDeviceAudit"],
                false,
                out errorMessage,
                this);

            if (success)
            {
                this.AddToastSuccessMessage(
                    this.Page,
                    this.GetType(),
                    GetSystemMessage("AccountsDeletedSuccessfully"));
            }
            else
            {
                this.AddToastErrorMessage(
                    this.Page,
                    this.GetType(),
                    GetSystemMessage("AccountsDeleteFailed"));
            }

            // Rebuilds after success or failure so the grid shows the rows that remain.
            BuildGrid();
        }

        protected void btnFilterUsers_Click(object sender, ImageClickEventArgs e)
        {
            ViewState["FilterCompanyName"] = tbxUserFilter.Text;
            _filterCompanyName = tbxUserFilter.Text;

            BuildGrid();            
        }

        protected void hplDeleteSelected_Click(object sender, EventArgs e)
        {
            Session["PartnerId"] = 0;
            DeleteItems();
        }

        protected void scriptEvent_Command(object sender, CommandEventArgs e)
        {
            var partnerID = e.CommandArgument.ToString().ToInt32();

            // Saved before any redirect so that returning to this list reopens the same page.
            Session["ClientsCurrentPage"] = this.Grid1.CurrentPage;

            if (e.CommandName.Equals("Edit", StringComparison.OrdinalIgnoreCase) ||
                e.CommandName.Equals("New", StringComparison.OrdinalIgnoreCase))
            {
                Session["FilterPartnerId"] = partnerID;
                Response.Redirect("clientdetail.aspx", true);
            }
            else if (e.CommandName.Equals("Delete", StringComparison.OrdinalIgnoreCase))
            {
                // Id 0 is ignored, so no dialog opens for it.
                if (partnerID == 0) return;

                Session["PartnerId"] = partnerID;
                DeleteItems(partnerID);
            }
            else if (e.CommandName.Equals("Users", StringComparison.OrdinalIgnoreCase))
            {
                Session["FilterPartnerId"] = partnerID;
                Response.Redirect("partnerusers.aspx", true);
            }
            else if (e.CommandName.Equals("Import", StringComparison.OrdinalIgnoreCase))
            {
                Session["FilterPartnerId"] = partnerID;
                Response.Redirect("deviceimport.aspx", true);
            }
        }

        protected void tbxUserFilter_TextChanged(object sender, EventArgs e)
        {            
            ViewState["FilterCompanyName"] = tbxUserFilter.Text;
            _filterCompanyName = tbxUserFilter.Text;

            BuildGrid();
        }
        #endregion
    }
}
