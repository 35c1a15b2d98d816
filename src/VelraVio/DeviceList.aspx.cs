/*
 * Device list page for administrators. On first load it restores the status, device status, type,
 * batch, partner, serial-number and assigned-user filters from session, fills the dropdowns and
 * grid headers, and calls BuildGrid. Because Page_Load runs before control event handlers,
 * postbacks first reload those fields from session and the text boxes; each dropdown handler then
 * writes its new value back to session and rebuilds the grid. Deleting takes two steps:
 * DeleteItems stores ids and names in session and shows a confirmation dialog, and
 * btnConfirm_Click deletes from those session lists.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;

namespace VelraVio
{
  public partial class DeviceList : spCommonPage
  {
    /// <summary>
    /// Page fields do not survive between requests, so Page_Load refills these filter values from
    /// session on every request before any handler reads them.
    /// </summary>
    private int _statusType = -1;
    private int _partnerId = -1;
    private int _deviceType = -1;
    private int _batchId = -1;
    private string _serialNumber = string.Empty;
    /// <summary>
    /// Comparators are kept as the string of the enum's int value, the same form the dropdowns and
    /// session use; BuildGrid turns the dropdown value back into the enum with Enum.Parse.
    /// </summary>
    private string _serialNumberComparator = ((int)SyleLioClassLib.Enums.FilterQueryComparatorsEnum.None).ToString();
    private string _assignedUser = string.Empty;
    private string _assignedUserComparator = ((int)SyleLioClassLib.Enums.FilterQueryComparatorsEnum.None).ToString();
    private int _deviceStatus = -2;

    /// <summary>
    /// Serves both as the pager argument in BuildGrid and as the number of names listed in the
    /// delete confirmation before the overflow message is shown.
    /// </summary>
    public const int MaxItemsDeleteMessage = 15;

    protected void Page_Load(object sender, EventArgs e)
    {
      // Runs on first loads and postbacks alike, before any session filter is read.
      CheckSession(GetType().Name, SyleLioClassLib.SyleLioUserRoleUtility.GetAdminRoleApplicationOwnerList());

      Title = $"{GetSystemMessage("frmTitlePrefix")} :: {GetSystemMessage("frmTitleDevices_aspx")}";
      SetCurrentTab(NavigationTabs.m_DeviceTab);

      if (!IsPostBack)
      {
        lblPageHeader.Text = GetSystemMessage("GEN_LabelDevices");
        hplNew.Text = GetSystemMessage("GEN_LabelNew");
        hplNew.NavigateUrl = "devicedetail.aspx?Id=-1";

        hplAssignDevices.Text = GetSystemMessage("GEN_LabelAssignDevices");
        hplAssignDevices.NavigateUrl = "deviceassign.aspx";

        // Each block either restores the saved value or seeds session with the default, so the
        // postback branch can cast these entries to int without checking them.
        if (Session["StatusType"] != null)
        {
          _statusType = (int)Session["StatusType"];
        }
        else
        {
          Session["StatusType"] = _statusType;
        }

        if (Session["DeviceStatus"] != null)
        {
          _deviceStatus = (int)Session["DeviceStatus"];
        }
        else
        {
          Session["DeviceStatus"] = _deviceStatus;
        }

        if (Session["SerialNumber"] != null)
        {
          _serialNumber = (string)Session["SerialNumber"];
          // The text box is filled as well, because postbacks read the filter back from the text
          // box, not from session.
          tbxSerialNumber.Text = (string)Session["SerialNumber"];
        }
        else
        {
          Session["SerialNumber"] = _serialNumber;
        }

        // Comparators are not seeded here; BuildGrid saves them to session after each grid build.
        if (Session["SerialNumberCmp"] != null)
        {
          _serialNumberComparator = (string)Session["SerialNumberCmp"];
        }

        if (Session["AssignedUser"] != null)
        {
          _assignedUser = (string)Session["AssignedUser"];
          tbxAssignedUser.Text = (string)Session["AssignedUser"];
        }
        else
        {
          Session["AssignedUser"] = _assignedUser;
        }

        if (Session["AssignedUserCmp"] != null)
        {
          _assignedUserComparator = (string)Session["AssignedUserCmp"];
        }

        // Non-super-admins are pinned to their own partner whatever session holds, here and on
        // their later postbacks.
        if (!SyleLioClassLib.SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
        {
          _partnerId = m_ospSession.PartnerId;
        }
        else if (Session["FilterPartnerId"] != null)
        {
          // FilterPartnerId is not seeded, so a super admin with no saved partner keeps the
          // default of -1.
          _partnerId = (int)Session["FilterPartnerId"];
        }

        if (Session["DeviceType"] != null)
        {
          _deviceType = (int)Session["DeviceType"];
        }
        else
        {
          Session["DeviceType"] = _deviceType;
        }

        if (Session["FilterBatchId"] != null)
        {
          _batchId = (int)Session["FilterBatchId"];
        }
        else
        {
          Session["FilterBatchId"] = _batchId;
        }

        // Only super admins get the partner dropdown; for everyone else the whole partner row is
        // hidden.
        if (SyleLioClassLib.SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
        {
          lblClient.Text = GetSystemMessage("GEN_LabelPartner");
          LoadPartners();
        }
        else
        {
          trAdmin.Visible = false;
        }

        //----------------------------------------------------------------------
        // All users (super, admin, partner admin)
        //----------------------------------------------------------------------
        LoadBatches();

        lblStatus.Text = GetSystemMessage("frmTitleDevices_aspxLabelUserStatus");
        lblDeviceStatus.Text = GetSystemMessage("frmTitleDevices_aspxLabelDeviceStatus");
        lblType.Text = GetSystemMessage("GEN_LabelDeviceType");
        lblBatch.Text = GetSystemMessage("frmTitleDevices_aspxLabelBatch");

        lblSerialNumber.Text = GetSystemMessage("frmTitleDevices_aspxLabelSerialNumber");

        lblAssignedUser.Text = GetSystemMessage("frmTitleDevices_aspxLabelAssignedUser");

        lblPageSize.Text = GetSystemMessage("GEN_PageSize");
        hplDeleteSelected.Text = GetSystemMessage("GEN_DeleteSelected");

        // The dropdowns preselect the restored values, and BuildGrid later reads the comparator
        // dropdowns back, so these must be filled before the BuildGrid call below.
        SyleLioClassLib.Extensions.DropDownListExtensions.PopulateDeviceUserStatus(ddlStatus, _statusType.ToString());
        SyleLioClassLib.Extensions.DropDownListExtensions.PopulateDeviceEnabledStatus(ddlDeviceStatus, _deviceStatus.ToString());
        SyleLioClassLib.Extensions.DropDownListExtensions.PopulateDeviceType(ddlType, _deviceType.ToString());
        SyleLioClassLib.Extensions.DropDownListExtensions.PopulateQueryFilterComparator(ddlUserFilterComparator, _assignedUserComparator);
        // Hides or shows the filter text box and its find button to match the restored comparator.
        UpdateComparatorAssignedTextBox(_assignedUserComparator);
        SyleLioClassLib.Extensions.DropDownListExtensions.PopulateQueryFilterComparator(ddlSerialNumberFilterComparator, _serialNumberComparator);
        UpdateComparatorSerialTextBox(_serialNumberComparator);

        // Column indices must follow the grid markup; column 2 (serial number) is also read by
        // DeleteItems as the name shown in the confirmation and the audit list.
        Grid1.Columns[0].HeaderText = "<input type=\"checkbox\" onclick=\"check_all();\" />";
        Grid1.Columns[1].HeaderText = GetSystemMessage("GEN_LabelGridAction");
        Grid1.Columns[2].HeaderText = GetSystemMessage("GEN_LabelSerialNumber");
        Grid1.Columns[3].HeaderText = GetSystemMessage("GEN_UserDefinedName");
        Grid1.Columns[4].HeaderText = GetSystemMessage("GEN_LabelDeviceStatuses");
        Grid1.Columns[5].HeaderText = GetSystemMessage("GEN_LabelOTPDeviceType");
        Grid1.Columns[6].HeaderText = GetSystemMessage("GEN_LabelUser");
        Grid1.Columns[7].HeaderText = GetSystemMessage("GEN_LabelLastOTPValidation");
        Grid1.Columns[8].HeaderText = GetSystemMessage("GEN_LabelLastPushValidation");
        Grid1.Columns[9].HeaderText = GetSystemMessage("GEN_LabelOTPType");
        Grid1.Columns[10].HeaderText = GetSystemMessage("GEN_LabelOTPLength");

        // Both date columns use the date format held in the user's session settings.
        Grid1.Columns[7].DataFormat = m_ospSession.DateTimeGridColumnDataFormat;
        Grid1.Columns[8].DataFormat = m_ospSession.DateTimeGridColumnDataFormat;

        BuildGrid();
      }
      else
      {
        // These unconditional casts need the first-load branch to have already seeded the keys in
        // this session.
        _statusType = (int)Session["StatusType"];
        // A non super admin stays pinned to their own partner, as on the first load; a super
        // admin's partner comes from the session when it is set.
        if (!SyleLioClassLib.SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
        {
          _partnerId = m_ospSession.PartnerId;
        }
        else if (Session["FilterPartnerId"] != null)
        {
          _partnerId = (int)Session["FilterPartnerId"];
        }
        _deviceType = (int)Session["DeviceType"];
        _batchId = (int)Session["FilterBatchId"];
        _deviceStatus = (int)Session["DeviceStatus"];

        // The text boxes are read on every postback and copied to session, so typed text takes
        // effect at the next BuildGrid, whichever event caused it.
        _serialNumber = tbxSerialNumber.Text;
        Session["SerialNumber"] = _serialNumber;
        _assignedUser = tbxAssignedUser.Text;
        Session["AssignedUser"] = _assignedUser;
      }
    }

    protected void btnConfirm_Click(object sender, EventArgs e)
    {
      // _partnerId was set in Page_Load, and the id and audit lists were stored by DeleteItems;
      // the out result is discarded.
      if (WebUtil.DeleteItems(DeleteDialogItemEnum.Device, _partnerId, (ArrayList)Session["DeletedDeviceIds"], (ArrayList)Session["DeleteDeviceAudit"], false, out _, this))
      {
        AddToastSuccessMessage(Page, GetType(), GetSystemMessage("DeviceDeleteSucceeded"));
      }
      else
      {
        AddToastErrorMessage(Page, GetType(), GetSystemMessage("DeviceDeleteFailed"));
      }

      // The grid is rebuilt after a failure as well as after a success.
      BuildGrid();
    }

    /// <summary>
    /// The search text was already picked up in Page_Load, so this handler only needs to rebuild
    /// the grid.
    /// </summary>
    protected void btnFindSerial_Click(object sender, ImageClickEventArgs e)
    {
      BuildGrid();
    }

    protected void btnFindUser_Click(object sender, ImageClickEventArgs e)
    {
      BuildGrid();
    }

    protected void ddlBatch_SelectedIndexChanged(object sender, EventArgs e)
    {
      var selectedValue = ddlBatch.SelectedValue;
      _batchId = selectedValue.ToInt32();

      Session["FilterBatchId"] = _batchId;
      BuildGrid();
    }

    protected void ddlClient_SelectedIndexChanged(object sender, EventArgs e)
    {
      var selectedValue = ddlClient.SelectedValue;
      // Batches depend on the partner, so the batch list is reloaded before the grid is rebuilt.
      _partnerId = selectedValue.ToInt32();

      Session["FilterPartnerId"] = _partnerId;
      LoadBatches();
      BuildGrid();
    }

    protected void ddlDeviceStatus_SelectedIndexChanged(object sender, EventArgs e)
    {
      var selectedValue = ddlDeviceStatus.SelectedValue;
      _deviceStatus = selectedValue.ToInt32();

      Session["DeviceStatus"] = _deviceStatus;
      BuildGrid();
    }

    protected void ddlPageSize_SelectedIndexChanged(object sender, EventArgs e)
    {
      var pageSize = ddlPageSize.SelectedValue.ConvertIdToInt32();
      // A value that converts to -1 is stored and used as 20.
      pageSize = pageSize == -1 ? 20 : pageSize;

      UserUiSettings.SaveTokenPageSize(Response, pageSize.ToString());
      // The new size is passed in directly, because BuildGrid would otherwise read the size from
      // the current request, which came before this save.
      BuildGrid(pageSize);
    }

    protected void ddlSerialNumberFilterComparator_SelectedIndexChanged(object sender, EventArgs e)
    {
      UpdateComparatorSerialTextBox(ddlSerialNumberFilterComparator.SelectedValue);

      // Only the value "0" rebuilds the grid at once; any other comparator waits for the find
      // button.
      if (ddlSerialNumberFilterComparator.SelectedValue.Equals("0"))
      {
        BuildGrid();
      }
    }

    protected void ddlStatus_SelectedIndexChanged(object sender, EventArgs e)
    {
      var selectedValue = ddlStatus.SelectedValue;
      _statusType = selectedValue.ToInt32();

      Session["StatusType"] = _statusType;
      BuildGrid();
    }

    protected void ddlType_SelectedIndexChanged(object sender, EventArgs e)
    {
      var selectedValue = ddlType.SelectedValue;
      _deviceType = selectedValue.ToInt32();

      Session["DeviceType"] = _deviceType;
      BuildGrid();
    }

    protected void ddlUserFilterComparator_SelectedIndexChanged(object sender, EventArgs e)
    {
      UpdateComparatorAssignedTextBox(ddlUserFilterComparator.SelectedValue);

      if (ddlUserFilterComparator.SelectedValue.Equals("0"))
      {
        BuildGrid();
      }
    }

    protected void hplDeleteSelected_Click(object sender, EventArgs e)
    {
      DeleteItems();
    }

    protected void scriptEvent_Command(object sender, CommandEventArgs e)
    {
      var id = e.CommandArgument.ToString().ToInt32();

      // BuildGrid puts the grid back on this page when the user returns from the target page.
      Session["DevicesCurrentPage"] = Grid1.CurrentPage;

      if (e.CommandName.Equals("EditUser", StringComparison.OrdinalIgnoreCase))
      {
        Session["FilterPartnerUserId"] = id;
        Response.Redirect("partneruserdetail.aspx");
      }
      else if (e.CommandName.Equals("Edit", StringComparison.OrdinalIgnoreCase) ||
        e.CommandName.Equals("New", StringComparison.OrdinalIgnoreCase))
      {
        Session["FilterDeviceId"] = id;
        // Editing or creating a device resets the partner-user and batch filters in session before
        // the redirect.
        Session["FilterPartnerUserId"] = -1;
        Session["FilterBatchId"] = -1;
        Response.Redirect("devicedetail.aspx");
      }
      else if (e.CommandName.Equals("Delete", StringComparison.OrdinalIgnoreCase))
      {
        // An id of 0 is ignored, here and for the CheckOtp and Sync commands.
        if (id == 0)
        {
          return;
        }
        DeleteItems(id);
      }
      else if (e.CommandName.Equals("CheckOtp", StringComparison.OrdinalIgnoreCase))
      {
        if (id != 0)
        {
          Session["FilterDeviceId"] = id;
          Session["FilterDeviceCheckReturnPage"] = "devices.aspx";
          Response.Redirect("devicecheckotp.aspx");
        }
      }
      else if (e.CommandName.Equals("Sync", StringComparison.OrdinalIgnoreCase))
      {
        if (id != 0)
        {
          Session["FilterDeviceId"] = id;
          Session["FilterDeviceSyncReturnPage"] = "devices.aspx";
          Response.Redirect("deviceresyncotp.aspx");
        }
      }
    }

    /// <summary>
    /// An inPageSize of -1 means the saved page size is read from the request.
    /// </summary>
    private void BuildGrid(int inPageSize = -1)
    {
      var connection = new Connection();
      try
      {
        if (connection.Connect())
        {
          var maxRecordCount = WebUtil.GetMaxRecordCount();
          var recordCount = 0;
          var selectedValue = ddlUserFilterComparator.SelectedValue;
          var pageSize = inPageSize == -1 ? UserUiSettings.GetTokenPageSize(Request) : inPageSize;
          WebUtil.SetPagerSize(Grid1, pageSize, MaxItemsDeleteMessage);
          SyleLioClassLib.Extensions.DropDownListExtensions.PopulateGridPageSizeLength(ddlPageSize, pageSize.ToString());

          // Enum.Parse accepts the numeric strings the dropdowns hold, for example "0" parses to
          // the member with value 0; a value it cannot parse throws and is shown by the catch
          // below.
          var assignedUserFilterComparator = (FilterQueryComparatorsEnum)Enum.Parse(typeof(FilterQueryComparatorsEnum), selectedValue);

          selectedValue = ddlSerialNumberFilterComparator.SelectedValue;
          var serialNumberFilterComparator = (FilterQueryComparatorsEnum)Enum.Parse(typeof(FilterQueryComparatorsEnum), selectedValue);
          // A comparator of None also clears the text in the box, the field and session, so hidden
          // text cannot still filter the query.
          if (assignedUserFilterComparator == FilterQueryComparatorsEnum.None)
          {
            tbxAssignedUser.Text = string.Empty;
            _assignedUser = string.Empty;
            Session["AssignedUser"] = string.Empty;
          }
          if (serialNumberFilterComparator == FilterQueryComparatorsEnum.None)
          {
            tbxSerialNumber.Text = string.Empty;
            _serialNumber = string.Empty;
            Session["SerialNumber"] = string.Empty;
          }

          connection.OpenConnection();

          var isSuperAdmin = SyleLioClassLib.SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser);
          // For anyone who is not a super admin, the partner is taken from their session, whatever
          // _partnerId holds.
          var ds = WebUtil.BuildDeviceGridEx(
            connection, null, _batchId, 
            isSuperAdmin ? _partnerId : m_ospSession.PartnerId, -1, _deviceStatus, _statusType, _deviceType,
            _serialNumber, serialNumberFilterComparator, _assignedUser, maxRecordCount, assignedUserFilterComparator,
            this);

          // Each row gets an Action of "0" when its OTP type is FIDO and "1" otherwise; an OTP
          // type that does not parse leaves id at 0, which is then the value tested.
          ds.Tables[0].Columns.Add("Action");
          foreach(DataRow row in ds.Tables[0].Rows)
          {
            var id = 0;
            row.BeginEdit();
            Int32.TryParse(row["OTP Type"].ToString(), out id);
            if (((int?)id).IsTokenFIDO())
            {
              row["Action"] = "0";
            }
            else
            {
              row["Action"] = "1";
            }
            row.AcceptChanges();
          }

          Grid1.DataSource = ds.Tables[0];
          Grid1.DataBind();

          recordCount = ds.Tables[0].Rows.Count;
          // A cap of 0 turns the warning off; with a cap of 500 and 500 rows returned, the yellow
          // message shows 500 in place of %1.
          if (maxRecordCount != 0 && recordCount >= maxRecordCount)
          {
            DisplayFormErrorMsg(GetSystemMessage("frmTitleAudit_aspxMsgMaxItemDisplayed").Replace("%1", maxRecordCount.ToString()),
              System.Drawing.Color.Yellow, phErrorMsgBoxLocal);
          }

          // Saved so the next first load can restore the comparators into the dropdowns.
          Session["SerialNumberCmp"] = ((int)serialNumberFilterComparator).ToString();
          Session["AssignedUserCmp"] = ((int)assignedUserFilterComparator).ToString();

          //---------------------------------------------------------------
          // Refresh original grid page.
          //---------------------------------------------------------------		      
          if (Session["DevicesCurrentPage"] != null)
          {
            Grid1.CurrentPage = (int)Session["DevicesCurrentPage"];
            WebUtil.AdjustSavedPageSize(Grid1);
            Session["DevicesCurrentPage"] = null;
          }
        }
        else
        {
          DisplayFormErrorMsg(connection.GetLastError(),
            System.Drawing.Color.Red, phErrorMsgBoxLocal);
        }
      }
      catch (Exception e)
      {
        DisplayFormErrorMsg(e.Message, System.Drawing.Color.Red, phErrorMsgBoxLocal);
      }
      finally
      {
        // Runs whether the connection failed, the query threw or the build succeeded.
        connection.CloseConnection();
      }
    }

    /// <summary>
    /// With no id, deletes checked rows; with an id, deletes only that row, so a row action wins
    /// over checked rows.
    /// </summary>
    private void DeleteItems(int? deviceId = null)
    {
      if (Grid1.CheckedItems.Length > 0 ||
          deviceId.HasValue)
      {
        var deletedIds = new ArrayList();
        var auditNames = new ArrayList();

        // The message's own %1 is replaced first, so the later Replace on the overflow message
        // only fills in that message's placeholder.
        var sb = new StringBuilder(GetSystemMessage("DeleteConfirmationMessage").Replace("%1", "tokens"));
        sb.Append("<br/><br/>");

        var index = -1;
        var checkedItemCount = Grid1.CheckedItems.Length;
        foreach (var item in Grid1.CheckedItems)
        {
          // A row's own delete icon names the one token to delete; the checked rows are left out.
          if (deviceId.HasValue)
          {
            break;
          }
          ++index;
          deletedIds.Add(item.Key.ToInt32());
          auditNames.Add(item.Cells[2].Value);
          if (index < MaxItemsDeleteMessage)
          {
            // Names are HTML-encoded because the message is shown as HTML in lblMessage.
            sb.Append(HttpUtility.HtmlEncode(Convert.ToString(item.Cells[2].Value))).Append("<br/>");
          }
          else if (index == MaxItemsDeleteMessage)
          {
            sb.Append(GetSystemMessage("ConfirmationOverflowMessage"));
            sb.Append("<br/>");
            // With 20 checked rows, indices 0 to 14 list 15 names; at index 15 the overflow
            // message is added with %1 replaced by 20 - 15 = 5, and later rows add nothing.
            sb.Replace("%1", (checkedItemCount - index).ToString());
          }
        }

        //--------------------------------------------------------------------
        // Check if a single item has selected to delete.
        //--------------------------------------------------------------------
        if (deletedIds.Count == 0 && deviceId != null)
        {
          // The name of the single device is looked up among the grid's current items; if no item
          // matches, the id is still added but no name appears.
          foreach (EO.Web.GridItem item in Grid1.Items)
          {
            if (deviceId == item.Key.ToInt32())
            {
              sb.Append(HttpUtility.HtmlEncode(Convert.ToString(item.Cells[2].Value))).Append("<br/>");
              auditNames.Add(item.Cells[2].Value);
              break;
            }
          }
          deletedIds.Add(deviceId);
        }

        // Handed over through session because the delete itself runs in btnConfirm_Click on a
        // later postback.
        Session["DeletedDeviceIds"] = deletedIds;
        Session["DeleteDeviceAudit"] = auditNames;
        lblMessage.Text = sb.ToString();
        Dialog1.InitialState = EO.Web.DialogState.Visible;
      }
      else
      {
        DisplayFormErrorMsg(GetSystemMessage("frmTitleAudit_aspxMsgNoItemsChecked"),
            System.Drawing.Color.Red, phErrorMsgBoxLocal);
      }
    }

    private void LoadBatches()
    {
      var connection = new Connection();
      try
      {
        if (connection.Connect())
        {
          connection.OpenConnection();

          var isSuperAdmin = SyleLioClassLib.SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser);
          // Non-super admins always see only the batches of their own partner; _batchId is
          // preselected.
          SyleLioControlUtility.PopulateBatch(connection, ddlBatch, 
            isSuperAdmin ? _partnerId : m_ospSession.PartnerId, _batchId);
        }
        else
        {
          DisplayFormErrorMsg(connection.GetLastError(),
            System.Drawing.Color.Red, phErrorMsgBoxLocal);
        }
      }
      catch (Exception e)
      {
        DisplayFormErrorMsg(e.Message, System.Drawing.Color.Red, phErrorMsgBoxLocal);
      }
      finally
      {
        connection.CloseConnection();
      }
    }

    private void LoadPartners()
    {
      var connection = new Connection();
      try
      {
        if (connection.Connect())
        {
          connection.OpenConnection();
          // Called only for super admins; _partnerId is preselected in the list.
          SyleLioControlUtility.PopulatePartner(connection, ddlClient, _partnerId, false);
        }
        else
        {
          DisplayFormErrorMsg(connection.GetLastError(),
            System.Drawing.Color.Red, phErrorMsgBoxLocal);
        }
      }
      catch (Exception e)
      {
        DisplayFormErrorMsg(e.Message, System.Drawing.Color.Red, phErrorMsgBoxLocal);
      }
      finally
      {
        connection.CloseConnection();
      }
    }

    private void UpdateComparatorAssignedTextBox(string comparator)
    {
      // A comparator of None hides both the search box and its find button; any other value shows
      // them.
      var comparatorValue = comparator.ConvertIdToInt32();
      if (comparatorValue == (int)FilterQueryComparatorsEnum.None)
      {
        tbxAssignedUser.Visible = false;
        btnFindUser.Visible = false;
      }
      else
      {
        tbxAssignedUser.Visible = true;
        btnFindUser.Visible = true;
      }
    }

    private void UpdateComparatorSerialTextBox(string comparator)
    {
      // Does the same as UpdateComparatorAssignedTextBox, for the serial-number search box and its
      // find button.
      var comparatorValue = comparator.ConvertIdToInt32();
      if (comparatorValue == (int)FilterQueryComparatorsEnum.None)
      {
        tbxSerialNumber.Visible = false;
        btnFindSerial.Visible = false;
      }
      else
      {
        tbxSerialNumber.Visible = true;
        btnFindSerial.Visible = true;
      }
    }
  }
}
