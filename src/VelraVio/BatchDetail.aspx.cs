/*
 * Edits one device batch and lists its devices. On first load it chooses the partner (the session
 * partner for non-super-admins, a filter value or the dropdown for super admins) and takes the
 * batch id from session. It then keeps the id in ViewState and the partner in session for later
 * postbacks, and fills labels, the form and the device grid. An id above zero means an existing
 * batch is being edited; otherwise saving inserts a batch and switches the page into edit mode.
 * Deleting devices takes two steps: DeleteItems stores ids and serials in session and opens a
 * confirm dialog, then btnConfirm_Click deletes them and rebuilds the grid.
 */
using EO.Web;
using System;
using System.Collections;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using SyleLioClassLib.Database;
using SyleLioClassLib;
using System.Globalization;
using System.Text;
using SyleLioClassLib.Constants;

using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using System.Drawing;
using VelraVio.utilities.eo;

namespace VelraVio
{
	public partial class BatchDetail : spCommonPage
	{
        /// <summary>
        /// Batch id, -1 until a batch is loaded or inserted. It is restored from ViewState on every
        /// postback.
        /// </summary>
        private int _id = -1;
        /// <summary>
        /// Partner for the batch. On postback it is restored from Session["FilterPartnerId"], not
        /// from ViewState.
        /// </summary>
        private int _partnerId = -1;

        public bool IsUpdate
        {
            // Both zero and -1 count as a new batch.
            get { return _id > 0; }
        }

        /// <summary>
        /// Number of serials listed one by one in the delete confirmation before the overflow line
        /// replaces the rest.
        /// </summary>
        public const int MaxItemsDeleteMessage = 15;

        protected void Page_Load(object sender, EventArgs e)
        {
            // The session and role check runs before anything reads m_ospSession.
            CheckSession(this.GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());

            if (!this.IsPostBack)
            {
                if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
                    _partnerId = this.m_ospSession.PartnerId;
                else
                {
                    if (Session["FilterPartnerId"] != null)
                        _partnerId = (int)Session["FilterPartnerId"];
                }

                // The session id is used only when the query string has no Id. Otherwise the
                // session value is cleared and _id stays -1.
                if (Request.QueryString["Id"] == null && Session["FilterBatchId"] != null)
                    _id = (int)Session["FilterBatchId"];
                else
                    Session["FilterBatchId"] = null;

                // Kept in ViewState so every postback works on the same batch.
                ViewState["Id"] = _id;

                // The partner dropdown is loaded only for super admins creating a batch.
                // LoadPartners may change _partnerId, which is why the session write comes after
                // it.
                if (SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) && !IsUpdate)
                {
                    lblClient.Text = GetSystemMessage("GEN_LabelPartner");
                    this.LoadPartners();
                }
                Session["FilterPartnerId"] = _partnerId;

                lblBatch_Total.Text = GetSystemMessage("frmTitleBatchDetail_aspxLabelBatchTotal");
                lblComments.Text = GetSystemMessage("frmTitleBatchDetail_aspxLabelComments");
                lblCreated_On.Text = GetSystemMessage("frmTitleBatchDetail_aspxLabelCreatedOn");
                lblDescription.Text = GetSystemMessage("frmTitleBatchDetail_aspxLabelDescription");
                lblLast_Updated.Text = GetSystemMessage("frmTitleBatchDetail_aspxLabelLastUpdated");
                lblLast_Updated_By.Text = GetSystemMessage("frmTitleBatchDetail_aspxLabelLastUpdatedBy");

                btnActionClose.Text = GetSystemMessage("GEN_ButtonClose");

                hplDeleteSelected.Text = GetSystemMessage("GEN_DeleteSelected");

                // SetDataFields runs before SetPageTitle below, so on first load hplNew ends up
                // with SetPageTitle's GEN_LabelNewToken text.
                SetDataFields(_id);

                // grid
                Grid1.Columns[0].HeaderText = "<input type=\"checkbox\" onclick=\"check_all();\" />";
                // The grid fills the "{0}" placeholder in the action icon markup for each row.
                Grid1.Columns[1].DataFormat = GridActionUtil.BuildGridIconAction(GridActionUtil.EDIT_DELETE_GRID_ACTIONS, "{0}");
                Grid1.Columns[1].HeaderText = GetSystemMessage("GEN_LabelGridAction");
                Grid1.Columns[2].HeaderText = GetSystemMessage("GEN_LabelSerialNumber");
                Grid1.Columns[3].HeaderText = GetSystemMessage("GEN_UserDefinedName");
                Grid1.Columns[4].HeaderText = GetSystemMessage("GEN_LabelDeviceStatuses");
                Grid1.Columns[5].HeaderText = GetSystemMessage("GEN_LabelOTPDeviceType");
                Grid1.Columns[6].HeaderText = GetSystemMessage("GEN_LabelLastOTPValidation");
                Grid1.Columns[7].HeaderText = GetSystemMessage("GEN_LabelOTPType");
                Grid1.Columns[8].HeaderText = GetSystemMessage("GEN_LabelOTPLength");
                // The last-validation column uses the user's date-time format from the session.
                Grid1.Columns[6].DataFormat = m_ospSession.DateTimeGridColumnDataFormat;

                BuildDeviceGrid();
            }
            else
            {
                _id = (int)this.ViewState["Id"];
                // Postbacks rely on the partner written to session on first load, by LoadPartners
                // or by the dropdown handler.
                _partnerId = (int)Session["FilterPartnerId"];

                // Clears the red highlight that GetControls sets for an empty description, so the
                // highlight lasts one response.
                lblDescription.ForeColor = Color.Black;
            }
            SetCurrentTab(NavigationTabs.m_DeviceTab, IsUpdate ? NavigationTabs.m_BatchTabUpdate : NavigationTabs.m_BatchTabNew);

            SetPageTitle();
        }

        protected void btnAction_Click(object sender, EventArgs e)
        {
            Connection conn = new Connection();
            InterfaceBatch ifBatch = new InterfaceBatch();

            // The id comes from ViewState. In update mode this object is replaced by the loaded
            // batch.
            TableBatch batch = new TableBatch() { Id = (int)ViewState["Id"] };

            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    if (IsUpdate)
                    {
                        batch = ifBatch.FindBatchById(conn, _id);
                        if (batch == null)
                        {
                            DisplayFormErrorMsg(ifBatch.GetLastError());
                        }
                        else
                        {
                            // Saved before GetControls overwrites Description, for the audit text.
                            var oldDescription = batch.Description;
                            if (GetControls(batch))
                            {
                                var result = ifBatch.UpdateBatch(conn, batch);
                                if(result)
                                {
                                    AddToastSuccessMessage(this.Page, this.GetType(), GetSystemMessage("BatchUpdateSucceeded"));
                                }
                                else
                                {
                                    AddToastErrorMessage(Page, GetType(), GetSystemMessage("BatchUpdateFailed"));
                                }
                                
                                // The audit record is written whether the update succeeded or
                                // failed. For example, "Lot A" changed to "Lot B" logs "Lot A
                                // changed to Lot B", while an unchanged name logs just the
                                // description. On failure the interface's last error is attached.
                                WriteModifiedObjectAuditRecord(conn, _partnerId,
                                    result ? AuditResultCode.Success : AuditResultCode.DatabaseError,
                                    result ? AuditSeverity.Information : AuditSeverity.Warning,
                                    AuditObjectType.Batch, AuditObjectAction.Update, 
                                    oldDescription.Equals(batch.Description) ? batch.Description : oldDescription + " changed to " + batch.Description,
                                    result ? string.Empty : ifBatch.GetLastError());
                            }
                        }
                    }
                    else
                    {
                        if(GetControls(batch))
                        {
                            var result = ifBatch.InsertBatch(conn, batch);
                            if(result)
                            {
                                AddToastSuccessMessage(this.Page, this.GetType(), GetSystemMessage("BatchAddSucceeded"));
                                // The id assigned by InsertBatch goes into _id and ViewState, so
                                // IsUpdate turns true and later postbacks edit this batch.
                                _id = batch.Id;
                                ViewState["Id"] = _id;
                            }
                            else
                            {
                                AddToastErrorMessage(Page, GetType(), GetSystemMessage("BatchAddFailed"));
                            }
                            
                            WriteModifiedObjectAuditRecord(conn, _partnerId, 
                                result ? AuditResultCode.Success : AuditResultCode.DatabaseError,
                                result ? AuditSeverity.Information : AuditSeverity.Warning,
                                AuditObjectType.Batch, AuditObjectAction.Add, batch.Description.ToString(),
                                result ? string.Empty : ifBatch.GetLastError());
                        }
                    }
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError());
                }
            }
            catch (Exception x)
            {
                DisplayFormErrorMsg(x.Message);
            }
            finally
            {
                conn.CloseConnection();
            }

            // Runs after the save so the title, buttons and fields follow the new mode. Here
            // SetDataFields comes second, so in update mode hplNew ends with the GEN_LabelNew text
            // from SetControls.
            SetPageTitle();
            SetDataFields(_id);
        }

        protected void btnAction_Close(object sender, EventArgs e)
        {
            // Passing false lets the request finish instead of ending it at the redirect.
            Response.Redirect("batches.aspx", false);
        }

        protected void btnConfirm_Click(object sender, EventArgs e)
        {
            string errorMsg;
            // The lists come from session, where DeleteItems stored them when it opened the
            // dialog.
            if (WebUtil.DeleteItems(DeleteDialogItemEnum.Devices, this._partnerId, (ArrayList) Session["DeletedDeviceIds"], (ArrayList) Session["DeleteDeviceAudit"], false, out errorMsg, this))
            {
                AddToastSuccessMessage(this.Page, this.GetType(), GetSystemMessage("TokenDeleteSucceeded"));
            }
            else
            {
                AddToastErrorMessage(Page, GetType(), GetSystemMessage("TokenDeleteFailed"));
            }
            // The grid is rebuilt whether the delete succeeded or not.
            BuildDeviceGrid();
        }

        protected void ddlClientData_SelectedIndexChanged(object sender, EventArgs e)
        {
            _partnerId = ddlClientData.SelectedValue.ToInt32();
            ViewState["PartnerId"] = _partnerId;
            // Session is the value Page_Load reads back on the next postback.
            Session["FilterPartnerId"] = _partnerId;
            
            BuildDeviceGrid();
        }

        protected void hplDeleteSelected_Click(object sender, EventArgs e)
        {
            DeleteItems();
        }

        protected void hplNew_Click(object sender, EventArgs e)
        {
            // A device id of -1 and this batch's id are left in session. Redirect with true ends
            // the request at that call.
            Session["FilterDeviceId"] = -1;
            Session["FilterDevicePartnerUserId"] = -1;
            Session["FilterDeviceBatchId"] = _id;
            Response.Redirect("devicedetail.aspx", true);
        }

        protected void scriptEvent_Command(object sender, CommandEventArgs e)
        {
            // The command argument carries the row's device id.
            int deviceId = e.CommandArgument.ToString().ToInt32();

            if (e.CommandName.Equals("Edit", StringComparison.OrdinalIgnoreCase) ||
                e.CommandName.Equals("New", StringComparison.OrdinalIgnoreCase))
            {
                Session["FilterDeviceId"] = deviceId;
                Session["FilterPartnerUserId"] = -1;
                Session["FilterDeviceBatchId"] = _id;
                Response.Redirect("devicedetail.aspx", true);
                return;
            }

            if (e.CommandName.Equals("Delete", StringComparison.OrdinalIgnoreCase))
            {
                // A device id of zero is ignored.
                if (deviceId == 0)
                    return;

                DeleteItems(deviceId);
            }
        }
        private void BuildDeviceGrid()
        {
            Connection conn = new Connection();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    DataSet ds = new DataSet();
                    // A new batch has no devices, so an empty table is added and the grid binds
                    // zero rows.
                    if (IsUpdate)
                    {
                        // The row count is capped by GetMaxRecordCount, and this batch's id and
                        // partner are passed in.
                        int maxRecords = WebUtil.GetMaxRecordCount();
                        ds = WebUtil.BuildDeviceGridEx(conn, null, _id, _partnerId, -1,-2, -1, -1, null,
                                                  FilterQueryComparatorsEnum.Equal, null,
                                                  maxRecords, FilterQueryComparatorsEnum.Equal, this);
                    }
                    else
                    {
                        ds.Tables.Add();
                    }

                    Grid1.DataSource = ds.Tables[0];
                    Grid1.DataBind();
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError());
                }
            }
            catch (Exception x)
            {
                DisplayFormErrorMsg(x.Message);
            }
            finally
            {
                conn.CloseConnection();
            }
        }


        private void DeleteItems(int? deviceId=null)
        {
            // The error goes to the local placeholder only when nothing is checked and no single
            // device was given.
            if (Grid1.CheckedItems.Length == 0 && !deviceId.HasValue)
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleAudit_aspxMsgNoItemsChecked"), Color.Red, this.phErrorMsgBoxLocal);
                return;
            }

            var deviceIdList = new ArrayList();
            var auditParameters = new ArrayList();

            // The %1 in the confirmation header becomes "tokens".
            var sb = new StringBuilder(GetSystemMessage("DeleteConfirmationMessage").Replace("%1", "tokens")).Append("<br/><br/>");
            var index = -1;
            // Total number of checked rows, used for the overflow count.
            var count = Grid1.CheckedItems.Length;

            // Example: 20 checked items list 15 serials; at index 15 the overflow line gets %1 =
            // 20 - 15 = 5. All 20 ids go into the delete list.
            foreach (GridItem checkedItem in Grid1.CheckedItems)
            {
                // A row's own delete icon names the one token to delete; the checked rows are left out.
                if (deviceId.HasValue)
                {
                    break;
                }
                index++;
                deviceIdList.Add(((object)checkedItem.Key).ToInt32());
                // Cell 2 holds the serial number, which is kept for the audit record.
                auditParameters.Add(checkedItem.Cells[2].Value);
                if (index < MaxItemsDeleteMessage)
                {
                    // The serial is HTML-encoded because the message label renders its text as
                    // markup.
                    sb.Append(HttpUtility.HtmlEncode(Convert.ToString(checkedItem.Cells[2].Value))).Append("<br/>");
                }
                else if (index == MaxItemsDeleteMessage)
                {
                    // Replace runs over the whole builder. The header's %1 was already replaced
                    // when the builder was created, so only the overflow line's %1 is left to
                    // change.
                    sb.Append(GetSystemMessage("ConfirmationOverflowMessage")).Append("<br/>")
                        .Replace("%1", (count - index).ToString());
                }
            }

            // The single-device path deletes only the clicked device, whether or not rows are
            // checked.
            if (deviceIdList.Count == 0 && deviceId.HasValue)
            {
                // Looks up the clicked device's serial among the grid rows. If no row matches, the
                // id is still queued for deletion but no serial is shown or audited.
                foreach (GridItem item in Grid1.Items)
                {
                    if (deviceId == ((object)item.Key).ToInt32())
                    {
                        sb.Append(HttpUtility.HtmlEncode(Convert.ToString(item.Cells[2].Value))).Append("<br/>");
                        auditParameters.Add(item.Cells[2].Value);
                        break;
                    }
                }

                deviceIdList.Add(deviceId);
            }

            // Stored for btnConfirm_Click. The dialog opens when this response renders.
            Session["DeletedDeviceIds"] = deviceIdList;
            Session["DeleteDeviceAudit"] = auditParameters;
            lblMessage.Text = sb.ToString();
            Dialog1.InitialState = DialogState.Open;
        }
        private bool GetControls(TableBatch batch)
        {
            // One timestamp is used for every date field of a new batch.
            DateTime now = DateTime.Now;

            // A whitespace-only description is rejected. The description that is saved is the
            // untrimmed text.
            if(this.tbxDescriptionData.Text.Trim().IsNullOrEmpty())
            {
                lblDescription.ForeColor = Color.Red;
                AddToastErrorMessage(Page, GetType(), GetSystemMessage("frmTitleBatchDetailUpdate_aspxMsgDescriptionInvalid"));
                return false;
            }

            // Partner and dates are set only on insert. An update keeps the values loaded from the
            // database.
            if (!IsUpdate)
            {
                batch.PartnerId = _partnerId;
                batch.CreatedOn = now;
                batch.StartDate = now;
                batch.FinishDate = now;
                batch.LastUpdated = now;
            }
            batch.Description = tbxDescriptionData.Text;
            batch.Comments = tbxCommentsData.Text;
            // The last-updated name comes from the current user in both modes.
            batch.LastUpdatedByFirstName = m_ospSession.CurrentUser.FirstName;
            batch.LastUpdatedByLastName = m_ospSession.CurrentUser.LastName;

            return true;
        }

        private void LoadPartners()
        {
            Connection conn = new Connection();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    // Preselects _partnerId when the list contains it.
                    SyleLioControlUtility.PopulatePartner(conn, this.ddlClientData, _partnerId);
                    // If nothing was selected, the first partner is chosen and recorded in
                    // session.
                    if (ddlClientData.SelectedIndex == -1)
                    {
                        ddlClientData.SelectedIndex = 0;
                        _partnerId = ddlClientData.SelectedValue.ToInt32();
                        Session["FilterPartnerId"] = _partnerId;
                    }
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError());
                }
            }
            catch (Exception x)
            {
                DisplayFormErrorMsg(x.Message);
            }
            finally
            {
                conn.CloseConnection();
            }
        }


        private void SetControls(Connection conn, TableBatch batch)
        {
            // For a new batch the fields are left as they are.
            if (IsUpdate)
            {
                InterfaceDevice ifDevice = new InterfaceDevice();
                this.tbxBatch_TotalData.Text = ifDevice.GetDeviceDeviceCountByBatch(conn, _id).ToString();
                // Server times are converted to the session's time zone and shown in the current
                // culture.
                this.tbxCreated_OnData.Text = batch.CreatedOn.ConvertServerTimeToLocalTime(m_ospSession.TimeZone).ToString(CultureInfo.CurrentCulture);
                this.tbxLast_UpdatedData.Text = batch.LastUpdated.ConvertServerTimeToLocalTime(m_ospSession.TimeZone).ToString(CultureInfo.CurrentCulture);
                this.tbxLast_Updated_ByData.Text = Util.CreateFullUserName(batch.LastUpdatedByFirstName, batch.LastUpdatedByLastName, " ");
                this.tbxDescriptionData.Text = batch.Description.ToString();
                // The comments box is left unchanged when the batch has no comments.
                if(!batch.Comments.IsNullOrEmpty())
                this.tbxCommentsData.Text = batch.Comments.ToString();                
                hplNew.Text = GetSystemMessage("GEN_LabelNew");
            }
        }

        private void SetDataFields(int batchId)
        {
            Connection conn = new Connection();
            InterfaceBatch ifBatch = new InterfaceBatch();
            TableBatch batch = new TableBatch();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    // An id of -1 skips the lookup. SetControls then does nothing, because _id is
                    // also -1 and IsUpdate is false.
                    if (batchId != -1)
                    {
                        batch = ifBatch.FindBatchById(conn, batchId);
                        if (batch != null)
                        {
                            SetControls(conn, batch);
                        }
                        else
                        {
                            // If the lookup fails, the interface's last error is shown.
                            DisplayFormErrorMsg(ifBatch.GetLastError());
                        }
                    }
                    else
                    {
                        SetControls(conn, batch);
                    }
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError());
                }
            }
            catch (Exception x)
            {
                DisplayFormErrorMsg(x.Message);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        private void SetPageTitle()
        {
            lblGroupHeaderDevice.Text = GetSystemMessage("GEN_LabelDevices");
            hplNew.Text = GetSystemMessage("GEN_LabelNewToken");

            // Update mode shows the new-token and new-batch links, and add mode hides them.
            if (IsUpdate)
            {
                this.Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleBatchDetailUpdate_aspx");
                lblPageHeader.Text = GetSystemMessage("frmTitleBatchDetailUpdate_aspx");
                btnAction.Text = GetSystemMessage("GEN_ButtonUpdate");
                btlClose.Text = GetSystemMessage("GEN_ButtonClose");
                this.btlSave.Text = GetSystemMessage("GEN_ButtonUpdate");

                hplNew.Visible = true;
                hplNewBatch.Visible = true;
            }
            else
            {
                this.Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleBatchDetailAdd_aspx");
                lblPageHeader.Text = GetSystemMessage("frmTitleBatchDetailAdd_aspx");
                btnAction.Text = GetSystemMessage("GEN_ButtonAdd");
                hplNew.Visible = false;
                this.btlSave.Text = GetSystemMessage("GEN_ButtonAdd");
                hplNewBatch.Visible = false;
                btlClose.Text = GetSystemMessage("GEN_ButtonClose");
            }
        }
    }
}
