/*
 * Lets an administrator resynchronise an OTP token device against a one-time code they type in. On
 * the first request Page_Load takes the device id and return page from Session, checks that the
 * user may see the device, and fills the form through SetDataFields and SetControls. Id, return
 * page and starting counter are then kept in ViewState, because the private fields are reset on
 * every request and postbacks restore them from there. btnAction_Click validates the input, checks
 * the partner again and calls AuthServerApi.ReSyncTokenDevice with a window override. It then
 * reloads the device to show the new counter and writes an audit record.
 */
using System;
using System.Collections;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Drawing;
using SyleLioClassLib.Database;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Constants;
using SyleLioClassLib;
using SyleLioClassLib.Models;
using SyleLioClassLib.Extensions;

namespace VelraVio
{
  public partial class deviceresyncotp : spCommonPage
  {
    #region Page Load events

    /// <summary>
    /// On the first load values come from Session and are saved to ViewState; on a postback the
    /// else branch reads them back, so both branches must keep the same keys.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
      CheckSession(this.GetType().Name);    //checks for a valid login, sends on to login page if determined a timeout
      SetCurrentTab(NavigationTabs.m_DeviceTab);

      if (!this.IsPostBack)
      {
        // Get ID for the device to resync.
        if (Session["FilterDeviceId"] != null)
        {
          // If the session value is not a boxed int, the cast throws and the empty catch leaves
          // _id at -1, which leads to the audited redirect below.
          try
          {
            _id = (int)Session["FilterDeviceId"];
          }
          catch 
          {
          }
        }

        if (Session["FilterDeviceSyncReturnPage"] != null)
        {
          _returnUrl = (string)Session["FilterDeviceSyncReturnPage"];
        }
        // The return page is used once and then cleared, so a later first load without a new value
        // falls back to the "devices.aspx" default.
        Session["FilterDeviceSyncReturnPage"] = null;

        // _returnUrl only becomes empty here when the session held an empty string, since the
        // field otherwise starts as "devices.aspx"; it then only applies when both role checks
        // return true.
        if (SyleLioUserRoleUtility.IsUserHelpDeskSupport(m_ospSession.CurrentUser) &&
            SyleLioUserRoleUtility.IsUserHelpDeskManager(m_ospSession.CurrentUser) &&
            _returnUrl.IsNullOrEmpty())
        {
          _returnUrl = "partneruserdetailreadonly.aspx";
        }

        // Stored so that btnAction_Close can redirect to the same page on a postback.
        ViewState["ReturnTo"] = _returnUrl;

        // No id was passed.  Just return to the caller.
        if (_id == -1)
        {
          // A missing or unreadable device id is written to the audit trail as a role violation
          // before the redirect ends the request.
          WriteRoleViolationAudit(this.GetType().Name, "no FilterDeviceId provided.  _id == -1");
          Response.Redirect(_returnUrl, true);
          return;
        }

        ViewState["Id"] = _id;

        lblOTP.Text = GetSystemMessage("frmTitleDeviceCheckOTP_aspxLabelOTP");
        lblPrinted_Serial_Number.Text = GetSystemMessage("frmTitleDeviceDetail_aspxLabelPrintedSerialNumber");

        SetDataFields(_id);
      }

      else
      {
        // Need to clear color settings from lables so that if there is an error a label with a red prompt
        // it can be reset once OK is pressed.
        lblWindowSize.ForeColor = Color.Black;
        lblOTP.ForeColor = Color.Black;
        lblWindowSize.ForeColor = Color.Black;

        // These casts rely on the first load having stored all three keys; "resyncotp" holds the
        // counter from before any resync and becomes %2 in the success message.
        _id = (int)ViewState["Id"];
        _lastCounter = (string)ViewState["resyncotp"];
        _returnUrl = (string)ViewState["ReturnTo"];
      }

      SetPageTitle();
    }
    #endregion

    #region Event handling routines

    /// <summary>
    /// One connection serves the whole operation and is closed in finally, so every early return
    /// below still closes it.
    /// </summary>
    protected void btnAction_Click(object sender, EventArgs e)
    {
      Connection conn = new Connection();
      TableDevice deviceRecord = null;
      InterfacePartner partnerInterface = new InterfacePartner();

      InterfaceDevice deviceInterface = new InterfaceDevice();

      try
      {
        if (conn.Connect())
        {
          conn.OpenConnection();
          if (_id != -1)
          {
            // The device is read again on each click, not taken from the first load, so the
            // partner check uses current data.
            deviceRecord = deviceInterface.FindDeviceById(conn, _id);
            if (deviceRecord == null)
            {
              DisplayFormErrorMsg(deviceInterface.GetLastError(), System.Drawing.Color.Red, phErrorMsgBoxLocal);
              return;
            }
            if (!deviceRecord.PartnerId.HasValue)
            {
              DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceReSyncOTP_aspxMsgDeviceNotAssignedToClient"), System.Drawing.Color.Red, phErrorMsgBoxLocal);
              return;
            }
            // A user who is not a super admin may only resync devices of their own partner.
            // Redirect with false does not end the request, so the return is what stops further
            // work.
            if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) &&
                deviceRecord.PartnerId.Value != m_ospSession.CurrentUser.PartnerId)
            {
              WriteRoleViolationAudit(this.GetType().Name, "invalid request");
              Response.Redirect("home.aspx", false);
              return;
            }
            // CheckControls shows its own error messages and marks the labels red.
            if (!CheckControls())
              return; // exit if there are any errors


            if (tbxWindowSize.Text.IsNullOrEmpty())
            {
              DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceReSyncOTP_aspxMsgNoWindowEntered"), System.Drawing.Color.Red, phErrorMsgBoxLocal); 
              return;
            }

              Int16 timeWindow;
              // A conversion failure is reported as a non-numeric window size, and the window
              // label turns red.
              try
              {
                timeWindow = tbxWindowSize.Text.ToInt16();
              }
              catch (Exception e1)
              {
              lblWindowSize.ForeColor = Color.Red;
                DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceReSyncOTP_aspxMsgWindowSizeNotNumeric"), System.Drawing.Color.Red, phErrorMsgBoxLocal);
                return;
              }


            TablePartner partner = partnerInterface.GetPartner(conn, deviceRecord.PartnerId.Value);
            if (partner != null)
            {
              AuthServerApi authsvr = new AuthServerApi()
              {
                AdminAuthRequest = true,
                IpAddressData = GetIpAddressData()
              };

              if (OTPTypeExtensions.IsTokenTimeBased(deviceRecord.OTPType))
              {
                // For time-based tokens the entered value is multiplied by how many device windows
                // fit into 60, using integer division. For example, 10 with an OTPWindowSize of 30
                // gives 10 * (60 / 30) = 20 units.
                authsvr.TimeWindowOverrideUnits = (Int16)(timeWindow * (60 / deviceRecord.OTPWindowSize.Value));
              }
              else
              {
                // For event-based tokens the entered value is passed on unchanged as the event
                // window.
                authsvr.EventWindowOverrideUnits = timeWindow;
              }


              // On success the device is read again, so the message and the counter box show the
              // value now stored rather than the one loaded earlier.
              if (authsvr.ReSyncTokenDevice(conn, partner, null, tbxOTP.Text, null, deviceRecord.PrintedSerialNumber))
              {
                deviceRecord = deviceInterface.FindDeviceById(conn, _id);
                if (deviceRecord != null)
                {
                  // %1 is the new counter and %2 the counter captured on first load; for example,
                  // 120 and 85 show the move from 85 to 120.
                  string msg = GetSystemMessage("frmTitleDeviceReSyncOTP_aspxMsgOTPGood").Replace("%1", deviceRecord.NextCounter).Replace("%2", _lastCounter);
                  AddToastSuccessMessage(Page, GetType(), msg);
                  WriteModifiedObjectAuditRecord(conn, partner.Id, authsvr.ErrorCode, AuditSeverity.Success, AuditObjectType.Token, AuditObjectAction.Update,
                    " token sync OTP operation [" + deviceRecord.PrintedSerialNumber + "] OTP [" + tbxOTP.Text + "] was attempted by " + m_ospSession.CurrentUser.LoginName, "Succeeded");
                  tbxNext_CounterData.Text = deviceRecord.NextCounter;
                }
                else
                {
                  DisplayFormErrorMsg(deviceInterface.GetLastError(), System.Drawing.Color.Red, phErrorMsgBoxLocal);
                }
              }
              else
              {
                // On failure the toast stays generic, and the detail from authsvr.ErrorMsg goes
                // only into the warning audit record.
                AddToastErrorMessage(Page, GetType(), GetSystemMessage("frmTitleDeviceReSyncOTP_aspxMsgOTPBad") + " See Audit Trail for more info.");
                 WriteModifiedObjectAuditRecord(conn, partner.Id, authsvr.ErrorCode, AuditSeverity.Warning, AuditObjectType.Token, AuditObjectAction.Update,
                  " token sync operation [" + deviceRecord.PrintedSerialNumber + "] OTP [" + tbxOTP.Text + "] was attempted by " + m_ospSession.CurrentUser.LoginName, GetSystemMessage("frmTitleDeviceReSyncOTP_aspxMsgOTPBad") + authsvr.ErrorMsg);
              }
            }
            else
            {
              DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceReSyncOTP_aspxMsgOTPBadException") + partnerInterface.GetLastError(), System.Drawing.Color.Red, phErrorMsgBoxLocal);
            }

          }
        }
        else
        {
          DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red, phErrorMsgBoxLocal);
        }
      }
      catch (Exception exc)
      {
        DisplayFormErrorMsg(exc.Message, System.Drawing.Color.Red, phErrorMsgBoxLocal);
      }
      finally
      {
        conn.CloseConnection();
      }
      return;
    }

    /// <summary>
    /// Puts the device id back under the same "FilterDeviceId" key that this page reads on first
    /// load; Redirect with true ends the request.
    /// </summary>
    protected void btnAction_Close(object sender, EventArgs e)
    {
      Session["FilterDeviceId"] = _id;
      Response.Redirect(_returnUrl, true);
    }

    #endregion

    #region Helper routines

    /// <summary>
    /// Collects messages and colours in two parallel lists and shows them together, so the user
    /// sees every problem at once. The window size is trimmed in place, so later reads of
    /// tbxWindowSize.Text get the trimmed text.
    /// </summary>
    protected bool CheckControls()
    {
      ArrayList aErrors = new ArrayList();
      ArrayList aColor = new ArrayList();

      tbxWindowSize.Text = tbxWindowSize.Text.Trim();

      if (tbxOTP.Text.IsNullOrEmpty())
      {
        lblOTP.ForeColor = System.Drawing.Color.Red;
        aErrors.Add(GetSystemMessage("frmTitleDeviceReSyncOTP_aspxMsgNoOTPEntered"));
        aColor.Add(System.Drawing.Color.Red);
      }
      else if (!tbxOTP.Text.IsStringAnInt())
      {
        aErrors.Add(GetSystemMessage("frmTitleDeviceReSyncOTP_aspxMsgOTPNotNumeric"));
        aColor.Add(System.Drawing.Color.Red);
        lblOTP.ForeColor = System.Drawing.Color.Red;
      }

      if (!tbxWindowSize.Text.IsStringAnInt() ||
          tbxWindowSize.Text.IsNullOrEmpty())
      {
        aErrors.Add(GetSystemMessage("frmTitleDeviceReSyncOTP_aspxMsgWindowSizeNotNumeric"));
        aColor.Add(System.Drawing.Color.Red);
        lblWindowSize.ForeColor = System.Drawing.Color.Red;
      }


      if (aErrors.Count > 0)
      {
        DisplayFormErrorMsg(aErrors, aColor, phErrorMsgBoxLocal);
        return false;
      }

      return true;
    }

    /// <summary>
    /// Limits OTP input to the device's OTP length and saves the current counter for the success
    /// message. The default window is 40 for event-based tokens and 10 for time-based tokens.
    /// </summary>
    protected void SetControls(TableDevice device)
    {
      lblPrinted_Serial_NumberData.Text = device.PrintedSerialNumber;
      tbxNext_CounterData.Text = device.NextCounter;
      tbxOTP.MaxLength = device.OTPLength;
      ViewState["resyncotp"] = device.NextCounter;

      if (!OTPTypeExtensions.IsTokenTimeBased(device.OTPType))
      {
        lblWindowSize.Text = GetSystemMessage("frmTitleDeviceReSyncWindow_aspxLabelNewEventWindow");
        lblNext_Counter.Text = GetSystemMessage("frmTitleDeviceReSync_aspxLabelCurrentEventCounter");

        tbxWindowSize.Text = "40";
      }
      else
      {
        lblWindowSize.Text = GetSystemMessage("frmTitleDeviceReSyncWindow_aspxLabelNewTimeWindow");
        lblNext_Counter.Text = GetSystemMessage("frmTitleDeviceReSync_aspxLabelCurrentTimeCounter");

        tbxWindowSize.Text = "10";
      }
    }


    /// <summary>
    /// Uses the same partner rule as btnAction_Click, so a user who may not edit the device cannot
    /// view it either; errors appear in the local message box.
    /// </summary>
    private void SetDataFields(int deviceId)
    {
      Connection conn = new Connection();
      InterfaceDevice deviceInterface = new InterfaceDevice();
      TableDevice device = new TableDevice();
      try
      {
        if (conn.Connect())
        {
          conn.OpenConnection();
          if (deviceId != -1)
          {
            device = deviceInterface.FindDeviceById(conn, deviceId);
            if (device != null)
            {
              if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
              {
                if (device.PartnerId.Value != m_ospSession.CurrentUser.PartnerId)
                {
                  WriteRoleViolationAudit(this.GetType().Name,"invalid request");
                  Response.Redirect("home.aspx", false);
                  return;
                }
              }
              
              SetControls(device);
            }
            else
            {
              DisplayFormErrorMsg(deviceInterface.GetLastError(), System.Drawing.Color.Red, phErrorMsgBoxLocal);
            }
          }
          else
          {
            SetControls(device);
          }
        }
        else
        {
          DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red, phErrorMsgBoxLocal);
        }
      }
      catch (Exception exc)
      {
        DisplayFormErrorMsg(exc.Message, System.Drawing.Color.Red, phErrorMsgBoxLocal);
      }
      finally
      {
        conn.CloseConnection();
      }
    }

    /// <summary>
    /// Runs on every request, first load and postback alike, so the title and button texts always
    /// come from the current system messages.
    /// </summary>
    private void SetPageTitle()
    {
      Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleDeviceReSyncOTP_aspx");

      lblPageHeader.Text = GetSystemMessage("frmTitleDeviceReSyncOTP_aspx");

      btnAction.Text = GetSystemMessage("frmTitleDeviceReSyncOTP_aspxButtonReSyncOTP");
      btnActionClose.Text = GetSystemMessage("GEN_ButtonClose");
    }
    #endregion

    #region Private variables
    /// <summary>
    /// -1 means no device was given; Page_Load redirects away when it stays -1 on first load.
    /// </summary>
    private int _id = -1;
    private string _lastCounter = String.Empty;
    private string _returnUrl = "devices.aspx";
    #endregion
  }
}
