/*
 * Lets an admin look up a device by its printed serial number and duplicate it within the current
 * partner, optionally assigning the copy to a partner user picked from a filterable list. On the
 * first request Page_Load resolves the partner and device ids from session and keeps them, with
 * the filter text, in ViewState; on a postback it restores them from there. SetDataFields loads
 * the starting device and calls SetControls, which fills the serial box and then builds the user
 * list through SetPartnerUsers and PopulatePartnerUser. Both action handlers run ProcessAction,
 * which validates the serial number, checks partner ownership and calls DuplicateDevices. Each
 * method that reads the database opens its own Connection and closes it in a finally block.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Web.UI;
using System.Web.UI.WebControls;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;

namespace VelraVio
{
  /// <summary>
  ///   duplicate device page
  /// </summary>
  public class DuplicateDevice : spCommonPage
  {
    /// <summary>
     /// Load event
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    protected void Page_Load(object sender, EventArgs e)
    {
      // The session and role check runs on every request, postbacks included, before any state is
      // read.
      CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());
      SetCurrentTab(NavigationTabs.m_DeviceTab);
      if (!IsPostBack)
      {
        // Non-super-admins are pinned to their own partner. Super admins use a partner chosen
        // earlier in session, and stay at -1 when none was chosen.
        if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
        {
          _partnerId = m_ospSession.PartnerId;
        }
        else
        {
          if (Session["FilterPartnerId"] != null)
            _partnerId = (int) Session["FilterPartnerId"];
        }
        // Always written back here, because the postback branch unboxes it with a direct cast that
        // would throw if the key were missing.
        Session["FilterPartnerId"] = _partnerId;
        if (Session["FilterDeviceId"] != null)
        {
          // A FilterDeviceId that is not a boxed int is ignored, and _id stays -1.
          try
          {
            _id = (int) Session["FilterDeviceId"];
          }
          catch
          {
          }
        }
        // Any "r" parameter, whatever its value, makes Close go back to the device list instead of
        // the detail page.
        if (Request.QueryString["r"] != null)
        {
          _returnToDetail = false;
        }

        // Fields are reset on each request, so ViewState is what carries these values into
        // postbacks.
        this.ViewState["ReturnTo"] = _returnToDetail;
        this.ViewState["Id"] = _id;
        // localize labels
        lblPrinted_Serial_Number.Text = GetSystemMessage("frmTitleDeviceDuplicate_aspxLabelPrinted_Serial_Number");
        lblPartnerUserName.Text = GetSystemMessage("frmTitleDeviceDuplicate_aspxLabelAssignedUser");
        this.ViewState["FilterUserName"] = _filterName;
       // Controls are filled only on the first request. Postbacks keep the values the user
       // entered.
       SetDataFields(_id);
      }
      else
      {
        // Clears a red highlight left by an earlier validation failure before this postback
        // validates again.
        lblPrinted_Serial_Number.ForeColor = Color.Black;
        // keep state of filter
        _filterName = (string) this.ViewState["FilterUserName"];
        _id = (int) this.ViewState["Id"];
        _returnToDetail = (bool) this.ViewState["ReturnTo"];
        // The partner id comes back from session, not ViewState, so it relies on the value stored
        // on the first request.
        _partnerId = (int) Session["FilterPartnerId"];
      }
      // set page title
      SetPageTitle();
    }

    /// <summary>
    /// Action
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    protected void btnAction_Check(object sender, EventArgs e)
    {
      // The check and click handlers run the same duplicate action.
      ProcessAction();
    }

    /// <summary>
    /// Action
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    protected void btnAction_Click(object sender, EventArgs e)
    {
      ProcessAction();
    }

    /// <summary>
    /// Close button
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    protected void btnAction_Close(object sender, EventArgs e)
    {
      // The device id goes back into session so the target page can reopen the same device.
      Session["FilterDeviceId"] = _id;
      string url = _returnToDetail ? "devicedetail.aspx" : "devices.aspx";
      Response.Redirect(url, true);
    }

    /// <summary>
    /// Filter users
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    protected void btnFilterUsers_Click(object sender, ImageClickEventArgs e)
    {
      // The current selection is passed in as the preselected id when the list is rebuilt with the
      // filter text. A user who no longer matches the filter simply ends up unselected.
      SetPartnerUsers(ddlAssigned_Partner_User_IdData.SelectedValue.ToInt32());
    }

    /// <summary>
    /// Returns the name shown in the success toast. An id of -1 returns "not assigned" without a
    /// query. A blank full name falls back to the login name. A failed lookup shows an error and
    /// still returns the default text.
    /// </summary>
    private string GetPartnerUserName(Connection conn, int id)
    {
      string name = "not assigned";
      if (id == -1)
        return name;
      try
      {
        InterfacePartnerUser iface = new InterfacePartnerUser();
        TablePartnerUser pUser = iface.GetPartnerUser(conn, id);
        if (pUser != null)
        {
          name = Util.CreateFullUserName(pUser.FirstName, pUser.LastName);
          if(name.Trim().IsNullOrEmpty())
            name = pUser.LoginName;
        }
        else
        {
          DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);
        }
      }
      catch (Exception ex)
      {
        DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal, false);
      }
      return name;
    }

    /// <summary>
    /// Populate Partner User Drop Down List
    /// </summary>
    /// <param name="conn"></param>
    /// <param name="listControl"></param>
    /// <param name="partnerId"></param>
    /// <param name="partnerUserId"></param>
    /// <param name="partnerUserFilter"></param>
    internal static void PopulatePartnerUser(Connection conn, Control listControl, int partnerId, int partnerUserId,
                                            string partnerUserFilter)
    {
      InterfacePartnerUser iface = new InterfacePartnerUser();
      // Name is "First Last(login)", one name plus "(login)" when the other is null, or just the
      // login when both are null. For example, Ann Lee with login alee becomes "Ann Lee(alee)".
      // The partner id is an int, so it is formatted in as a number.
      string sql = string.Format(@"SELECT Id, 
                                   (case WHEN ([First Name] IS NULL AND [Last Name] IS NULL) THEN [Login Name] 
                                    WHEN ([First Name] IS NULL AND [Last Name] IS NOT NULL) THEN [Last Name] + '(' + [Login Name] + ')' 
                                    WHEN ([First Name] IS NOT NULL AND [Last Name] IS NULL) THEN [First Name] + '(' + [Login Name] + ')' 
                                    WHEN ([First Name] IS NOT NULL AND [Last Name] IS NOT NULL) THEN [First Name] + ' ' + [Last Name] + '(' + [Login Name] + ')'  END) AS Name  
                            FROM [PartnerUser] 
                            WHERE [Partner Id] = {0}", partnerId);
      // The filter must pass IsValidSqlString or the method throws. Single quotes are then
      // doubled, and the text is matched as a substring against login, first name, last name,
      // email and cell phone.
      if (!partnerUserFilter.IsNullOrEmpty())
      {
        if (!partnerUserFilter.IsValidSqlString())
          throw new Exception("Invalid Filter");
        string safeFilter = partnerUserFilter.Replace("'", "''");
        sql += " AND ([Login Name] LIKE '%" + safeFilter +
               @"%' 
                                    OR [First Name] LIKE '%" + safeFilter +
               @"%'
                                    OR [Last Name] LIKE '%" + safeFilter +
               @"%' 
                                    OR [Email] LIKE '%" + safeFilter +
               @"%' 
                                    OR [Cell Phone] LIKE '%" + safeFilter + "%')";
      }
      sql += " ORDER BY NAME ASC";
      DataSet usersList = iface.GetPartnerUserList(conn, sql);
      if (usersList == null)
      {
        throw new Exception(iface.GetLastError());
      }
      // The unassigned row (-1) is added only when there is no filter, or when the filtered query
      // found nothing. A filter that matches users gives a list without an unassigned choice.
      DataRow dr = usersList.Tables[0].NewRow();
      if (partnerUserFilter.IsNullOrEmpty() || usersList.Tables[0].Rows.Count == 0)
      {
        dr["Id"] = "-1";
        dr["Name"] = SyleLioMessageUtility.GetHtmlEncodedSystemMessage("GEN_LabelPartnerUserUnassigned");
        usersList.Tables[0].Rows.Add(dr);
      }
      // With no control, the query still runs but nothing is bound.
      if (listControl == null) return;
      // Any control that is not a ListBox is cast to DropDownList, so other control types throw
      // here.
      if (listControl is ListBox)
      {
        ListBox lb = (ListBox) listControl;
        lb.Items.Clear();
        lb.DataSource = usersList.Tables[0];
        lb.DataTextField = "Name";
        lb.DataValueField = "Id";
        lb.DataBind();
        // Selects the first item whose value equals partnerUserId. If none matches, the list keeps
        // its default selection.
        for (int i = 0; i < lb.Items.Count; i++)
        {
          if (lb.Items[i].Value != partnerUserId.ToString()) continue;
          lb.SelectedIndex = i;
          break;
        }
      }
      else
      {
        DropDownList ddl = (DropDownList) listControl;
        ddl.Items.Clear();
        ddl.DataSource = usersList.Tables[0];
        ddl.DataTextField = "Name";
        ddl.DataValueField = "Id";
        ddl.DataBind();
        for (int i = 0; i < ddl.Items.Count; i++)
        {
          if (!ddl.Items[i].Value.Equals(partnerUserId.ToString())) continue;
          ddl.SelectedIndex = i;
          break;
        }
      }
    }

    /// <summary>
    /// Process button click event
    /// </summary>
    private void ProcessAction()
    {
      Connection conn = new Connection();
      InterfaceDevice iface = new InterfaceDevice();

      // A blank serial number is rejected before any connection is opened.
      if (tbxPrinted_Serial_NumberData.Text.IsNullOrEmpty())
      {
        lblPrinted_Serial_Number.ForeColor = Color.Red;
        DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceAssign_aspxMsgInvalidBlankSerialNumber"), Color.Red,
                            phErrorMsgBoxLocal, false);
        return;
      }

      try
      {
        if (conn.Connect(false))
        {
          conn.OpenConnection();
          // A null result with a last error means the lookup failed. A null with no error means no
          // such serial number exists.
          TableDevice device = iface.FindDeviceByPrintedSerialNumber(conn, tbxPrinted_Serial_NumberData.Text);
          if (device == null)
          {
            if (!iface.GetLastError().IsNullOrEmpty())
            {
              lblPrinted_Serial_Number.ForeColor = Color.Red;
              DisplayFormErrorMsg(iface.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);
            }
            else
            {
              lblPrinted_Serial_Number.ForeColor = Color.Red;
              DisplayFormErrorMsg(
                GetSystemMessage("frmTitleDeviceAssign_aspxMsgInvalidSerialNumber").Replace("%1",
                                                                                            tbxPrinted_Serial_NumberData.
                                                                                              Text), Color.Red,
                phErrorMsgBoxLocal, false);
            }
          }
          else
          {
            // A device owned by another partner gets the same "invalid serial number" message as
            // one that does not exist.
            if (device.PartnerId != _partnerId)
            {
              lblPrinted_Serial_Number.ForeColor = Color.Red;
              DisplayFormErrorMsg(
                GetSystemMessage("frmTitleDeviceAssign_aspxMsgInvalidSerialNumber").Replace("%1",
                                                                                            tbxPrinted_Serial_NumberData.
                                                                                              Text), Color.Red,
                phErrorMsgBoxLocal, false);
              return;
            }

            // (success) assign device
            SyleLioClassLib.Database.InterfaceDevice.DeviceDuplicate dup = null;

            int partnerUserId = ddlAssigned_Partner_User_IdData.SelectedValue.ToInt32();
            // The name is resolved before duplicating so the toast can name the user. A selection
            // of -1 gives "not assigned".
            var partnerUserName= GetPartnerUserName(conn, partnerUserId);

            dup = iface.DuplicateDevices(conn, device, partnerUserId);
            if(dup==null)
            { 
              DisplayFormErrorMsg(iface.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);
            }
            else
            {
              // An AssignedId of -1 means the copy has no user. That case shows the unassigned
              // message through AddToastErrorMessage.
              if (dup.AssignedId != -1)
              {
                AddToastSuccessMessage(Page, GetType(),
                                       GetSystemMessage("frmTitleDeviceDulicate_aspxMsgDeviceDuplicatedSuccessfully")
                                         .Replace("%1", dup.PrintedSerialNumber)
                                         .Replace("%2", partnerUserName));
              }
              else
              {
                AddToastErrorMessage(Page, GetType(),
                                     GetSystemMessage("frmTitleDeviceAssign_aspxMsgDeviceDuplicatedUnassignedSuccessfully")
                                       .Replace("%1", dup.PrintedSerialNumber));
              }
            }
          }
        }
        else
        {
          DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);
        }
      }
      catch (Exception ex)
      {
        DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal, false);
      }
      finally
      {
        // Runs after the early return for a foreign device too. The blank-serial return happens
        // before the try, so no connection exists then.
        conn.CloseConnection();
      }
    }

    /// <summary>
    /// Set form controls
    /// </summary>
    /// <param name="device"></param>
    private void SetControls(TableDevice device)
    {
      // The user list is rebuilt with -1 preselected, which selects the unassigned row when that
      // row is present.
      tbxPrinted_Serial_NumberData.Text = device.PrintedSerialNumber;
      SetPartnerUsers(-1);
    }

    /// <summary>
    /// Load data fields
    /// </summary>
    /// <param name="deviceId"></param>
    private void SetDataFields(int deviceId)
    {
      // read data fields from table
      Connection conn = new Connection();
      InterfaceDevice iface = new InterfaceDevice();
      TableDevice device = new TableDevice();
      try
      {
        if (conn.Connect(false))
        {
          conn.OpenConnection();

          // An id of -1 skips the lookup and passes an empty TableDevice, so the form starts from
          // that object's defaults.
          if (deviceId != -1)
          {
            device = iface.FindDeviceById(conn, deviceId);
            if (device != null)
            {
              // A non-super-admin whose partner differs from the device's is audited and sent
              // home. Redirect with false does not end the request, so the return stops further
              // work.
              if (SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) == false)
              {
                if (device.PartnerId.Value != m_ospSession.CurrentUser.PartnerId)
                {
                  WriteRoleViolationAudit(GetType().Name, "invalid request");
                  Response.Redirect("home.aspx", false);
                  return;
                }
              }
              // For a duplicate device, MatrixOptions is looked up as the printed serial number of
              // another device. When that device is found, the form shows it with a yellow notice;
              // otherwise it shows the device itself.
              if (InterfaceDevice.IsDeviceDuplicate(device))
              {
                TableDevice duplicateDevice = iface.FindDeviceByPrintedSerialNumber(conn, device.MatrixOptions);
                if (duplicateDevice != null)
                {
                  // The same partner check is applied to the looked-up device before its data is
                  // shown.
                  if (SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) == false)
                  {
                    if (duplicateDevice.PartnerId != m_ospSession.CurrentUser.PartnerId)
                    {
                      WriteRoleViolationAudit(GetType().Name, "invalid request");
                      Response.Redirect("home.aspx", false);
                      return;
                    }
                  }
                  SetControls(duplicateDevice);
                  DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceDuplicate_aspxMsgInvalidTokenType"), Color.Yellow, phErrorMsgBoxLocal, false);
                }
                else
                {
                  SetControls(device);
                }
              }
              else
              {
                SetControls(device);
              }
            }
            else
            {
              DisplayFormErrorMsg(iface.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);
            }
          }
          else
          {
            SetControls(device);
          }
        }
        else
        {
          DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);
        }
      }
      catch (Exception ex)
      {
        DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal, false);
      }
      finally
      {
        conn.CloseConnection();
      }
    }

    /// <summary>
    /// Loads page title, based on action
    /// </summary>
    private void SetPageTitle()
    {
      // Title, header and button captions are all localized system messages, set on every request.
      Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleDeviceDuplicate_aspx");
      lblPageHeader.Text = GetSystemMessage("frmTitleDeviceDuplicate_aspx");
      btnAction.Text = GetSystemMessage("frmTitleDeviceDuplicateButtonAssign");
      btnActionClose.Text = GetSystemMessage("GEN_ButtonClose");
    }

    /// <summary>
    /// Populate partner user drop down list
    /// </summary>
    /// <param name="assigned"></param>
    private void SetPartnerUsers(int assigned)
    {
      Connection conn = new Connection();
      // Filter text that fails IsValidSqlString leaves the list unchanged and shows no message.
      if (tbxUserFilter.Text.IsValidSqlString())
      {
        try
        {
          if (conn.Connect(false))
          {
            conn.OpenConnection();
            // Stored so postbacks restore the same filter in Page_Load.
            this.ViewState["FilterUserName"] = tbxUserFilter.Text;
            _filterName = tbxUserFilter.Text;
            PopulatePartnerUser(conn, ddlAssigned_Partner_User_IdData, _partnerId, assigned, _filterName);
          }
          else
          {
            DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);
          }
        }
        catch (Exception ex)
        {
          DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal, false);
        }
        finally
        {
          conn.CloseConnection();
        }
      }
    }

    #region Web Form Designer generated code

    protected UpdateProgress UpdateProgress2;
    protected System.Web.UI.HtmlControls.HtmlForm form1;
    protected ScriptManager ScriptManager1;
    protected UpdatePanel UpdatePanel;
    protected PlaceHolder phErrorMsgBoxLocal;
    protected Label lblPageHeader;
    protected Label lblPrinted_Serial_Number;
    protected TextBox tbxPrinted_Serial_NumberData;
    protected Label lblPartnerUserName;
    protected DropDownList ddlAssigned_Partner_User_IdData;
    protected Label lblSearch;
    protected TextBox tbxUserFilter;
    protected ImageButton btnFilterUsers;
    protected Button btnAction;
    protected Button btnActionClose;

    #endregion

    /// <summary>
    ///   return to the device detail page on close
    /// </summary>
    private bool _returnToDetail = true;

    /// <summary>
    /// Last filter text used for the user list, restored from ViewState on postback.
    /// </summary>
    private string _filterName = string.Empty;
    /// <summary>
    /// -1 means no device was chosen, and SetDataFields then skips the lookup.
    /// </summary>
    private int _id = -1;
    /// <summary>
    /// -1 means no partner, which a super admin without a session filter keeps.
    /// </summary>
    private int _partnerId = -1;


  }
}
