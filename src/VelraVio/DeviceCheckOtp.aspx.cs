/*
 * Lets a user enter a one-time password for one device and checks it against the authentication
 * server, writing each attempt to the audit trail. On first load, Page_Load reads the device id
 * and return page from session, keeps them in ViewState and fills the form through SetDataFields.
 * On postback it restores both values from ViewState so the click handlers can use them.
 * btnAction_Click validates the input with GetControls, reloads the device and its partner, checks
 * that the user may act on that partner and calls ValidateOtp. Closing puts the device id back in
 * session and redirects to the saved page.
 */
using System;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Web;
using System.Security.Principal;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Extensions;

namespace VelraVio
{
    public partial class DeviceCheckOtp : spCommonPage
    {
        /// <summary>
        /// Fields last for one request only, so Page_Load restores this and _returnUrl from
        /// ViewState on each postback; -1 means no device id was found.
        /// </summary>
        private int _id = -1;
        /// <summary>
        /// Used when session names no return page.
        /// </summary>
        private string _returnUrl = @"devices.aspx";

        protected void Page_Load(object sender, EventArgs e)
        {
            CheckSession(GetType().Name);
            SetCurrentTab(NavigationTabs.m_DeviceTab);

            if (!IsPostBack)
            {
                if (Session[@"FilterDeviceId"] != null)
                {
                    // If the session value is not an int, the cast throws, the error is ignored
                    // and _id stays -1, which leads to the redirect below.
                    try
                    {
                        _id = (int)Session[@"FilterDeviceId"];
                    }
                    catch
                    {
                    }
                }

                if (Session[@"FilterDeviceCheckReturnPage"] != null)
                {
                    _returnUrl = (string)Session[@"FilterDeviceCheckReturnPage"];
                }
                // Cleared once read, so only this first load uses it; from here on the value lives
                // in ViewState.
                Session[@"FilterDeviceCheckReturnPage"] = null;

                //Help desk support and manager, go back to partner detail screen 
                if (SyleLioUserRoleUtility.IsUserHelpDeskSupport(m_ospSession.CurrentUser)
                    && SyleLioUserRoleUtility.IsUserHelpDeskManager(m_ospSession.CurrentUser)
                    && _returnUrl.IsNullOrEmpty())
                {
                    // Applies only when the user holds both help desk roles and the return page is
                    // empty.
                    _returnUrl = "partneruserdetailreadonly.aspx";
                }

                this.ViewState[@"ReturnTo"] = _returnUrl;

                if (_id == -1) // sanity check
                {
                    // Response.Redirect with false does not end the request, so the return is what
                    // stops the form from loading.
                    WriteRoleViolationAudit(GetType().Name, $"no FilterDeviceId provided.  _id == -1");
                    Response.Redirect(_returnUrl, false);
                    return;
                }
                this.ViewState[@"Id"] = _id;
                lblPrinted_Serial_Number.Text = GetSystemMessage("frmTitleDeviceDetail_aspxLabelPrintedSerialNumber");
                SetDataFields(_id);
            }
            else
            {
                // Clears the red highlight GetControls may have set on an earlier failed post; the
                // click handler runs after Page_Load and can set it red again.
                lblOTP.ForeColor = System.Drawing.Color.Black;
                // Id is only stored after a valid first load, because a first load without an id
                // redirects before reaching that point.
                _id = (int)this.ViewState[@"Id"];
                _returnUrl = (string)this.ViewState[@"ReturnTo"];
            }

            // Runs on first load and postback alike, so the titles and button texts are set on
            // every request.
            SetPageTitle();
        }

        protected void btnAction_Click(object sender, EventArgs e)
        {
            // Empty input stops here, before any database connection is made.
            if (!GetControls()) { return; }  
            Connection conn = new Connection();
            InterfaceDevice database = new InterfaceDevice();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    if (_id == -1)
                    {
                        // Returns inside the try still reach the finally block, which closes the
                        // connection.
                        return;
                    }

                    var dm = database.FindDeviceById(conn, _id);
                    if (dm == null)
                    {
                        DisplayFormErrorMsg(database.GetLastError());
                        return;
                    }

                    // Without a partner there is no partner record to validate the password
                    // against.
                    if (!dm.PartnerId.HasValue)
                    {
                        DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceDetail_aspxMsgDeviceNotAssignedToClient"), System.Drawing.Color.Red);
                        return;
                    }

                    // Only super administrators may check devices of other organisations, as on
                    // the first load.
                    if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) && dm.PartnerId.Value != m_ospSession.CurrentUser.PartnerId)
                    {
                        WriteRoleViolationAudit(GetType().Name, "invalid request");
                        // Redirect with false keeps the request running, so the return is needed
                        // to stop the handler.
                        Response.Redirect("home.aspx", false);
                        return;
                    }

                    InterfacePartner iPartner = new InterfacePartner();
                    var partner = iPartner.GetPartner(conn, dm.PartnerId.Value);
                    if (partner == null)
                    {
                        DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceDetail_aspxMsgOTPBad") + iPartner.GetLastError());
                        return;
                    }

                    // Marks the call as an administrator check and passes along the caller's IP
                    // data.
                    AuthServerApi api = new AuthServerApi
                    {
                        AdminCheckOtp = true,
                        IpAddressData = GetIpAddressData()
                    };
                    // The partner and the device's printed serial number identify what is checked
                    // against tbxOTP.Text, which GetControls has already stripped of spaces.
                    var success = api.ValidateOtp(conn, partner, null, tbxOTP.Text, dm.PrintedSerialNumber);
                    if (success)
                    {
                        AddToastSuccessMessage(Page, GetType(), GetSystemMessage("frmTitleDeviceDetail_aspxMsgOTPGood"));
                        // Both outcomes write an audit record for the partner with api.ErrorCode;
                        // they differ only in severity and result text, and a failure also adds
                        // api.ErrorMsg.
                        WriteModifiedObjectAuditRecord(conn, partner.Id, api.ErrorCode, AuditSeverity.AUDIT_SEVERITY_INFO
                        , AuditObjectType.Token, AuditObjectAction.Update
                        , $" check OTP operation [{dm.PrintedSerialNumber}] was attempted by {m_ospSession.CurrentUser.LoginName}"
                        , @"Succeeded");
                    }
                    else
                    {
                        AddToastErrorMessage(Page, GetType(), GetSystemMessage("frmTitleDeviceDetail_aspxMsgOTPBad") + " See Audit Trail for more info.");
                        WriteModifiedObjectAuditRecord(conn, partner.Id, api.ErrorCode, AuditSeverity.AUDIT_SEVERITY_ERROR
                            , AuditObjectType.Token, AuditObjectAction.Update
                            , $" check OTP operation [{dm.PrintedSerialNumber}] was attempted by {m_ospSession.CurrentUser.LoginName}"
                            , $"{GetSystemMessage("frmTitleDeviceDetail_aspxMsgOTPBad")}{api.ErrorMsg}");
                    }
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError());
                }
            }
            catch(Exception ex)
            {
                // Any exception, including a failed database call, is shown as a form error, and
                // the connection is still closed in finally.
                DisplayFormErrorMsg(ex.Message);
                return;
            }
            finally
            {
                // Runs on every exit from the try, including the early returns and redirects.
                conn.CloseConnection();
            }
        }

        protected void btnAction_Close(object sender, EventArgs e)
        {
            // Writes the id back under the same session key Page_Load read it from.
            Session[@"FilterDeviceId"] = _id;
            // Passing true ends the response here, so nothing after this call runs.
            Response.Redirect(_returnUrl, true);
        }

        protected bool GetControls()
        {
            // Removes every space character, e.g. " 123 456 " becomes "123456"; other whitespace
            // inside the text is left in place.
            tbxOTP.Text = tbxOTP.Text.Trim().Replace(" ", string.Empty);
            if (!tbxOTP.Text.IsNullOrEmpty()) return true;
            // Marks the field label red until the next postback resets it to black in Page_Load.
            lblOTP.ForeColor = System.Drawing.Color.Red;
            DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceDetail_aspxMsgOTPMissing"));
            return false;
        }

        protected void SetControls(TableDevice device)
        {
            lblPrinted_Serial_NumberData.Text = device.PrintedSerialNumber;
            // MaxLength limits input to the device's password length, and %1 in the label text is
            // replaced by that length, e.g. 6.
            tbxOTP.MaxLength = device.OTPLength;
            lblOTP.Text = GetSystemMessage(@"frmTitleDeviceCheckOTP_aspxLabelOTP").Replace(@"%1", device.OTPLength.ToString());
        }

        private void SetDataFields(int deviceId)
        {
            Connection conn = new Connection();
            InterfaceDevice database = new InterfaceDevice();
            TableDevice dm = new TableDevice();

            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    if (deviceId != -1)
                    {
                        dm = database.FindDeviceById(conn, deviceId);
                        if (dm != null)
                        {
                            // Users who are not super admins may only view devices of their own
                            // partner; anything else is audited and sent to home.aspx.
                            if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
                            {
                                if (dm.PartnerId.Value != m_ospSession.CurrentUser.PartnerId)
                                {
                                    WriteRoleViolationAudit(GetType().Name, "invalid request");
                                    Response.Redirect("home.aspx", false);
                                    // Redirect with false keeps the request alive, so the return
                                    // skips SetControls; finally still closes the connection.
                                    return;
                                }
                            }
                            SetControls(dm);

                        }
                        else
                        {
                            DisplayFormErrorMsg(database.GetLastError());
                        }
                    }
                    else
                    {
                        SetControls(dm);
                    }
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError());
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message);
                return;
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        private void SetPageTitle()
        {
            Title = GetSystemMessage(@"frmTitlePrefix") + @" :: " + GetSystemMessage(@"frmTitleDeviceCheckOTP_aspx");
            lblPageHeader.Text = GetSystemMessage(@"frmTitleDeviceCheckOTP_aspx");
            btnAction.Text = GetSystemMessage(@"frmTitleDeviceDetail_aspxButtonCheckOTP");
            btnActionClose.Text = GetSystemMessage(@"GEN_ButtonClose");
        }
    }
}
