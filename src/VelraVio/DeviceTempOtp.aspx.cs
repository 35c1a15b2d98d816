/*
 * Lets a user create a temporary one-time password for one device and choose how long it stays
 * valid. On first load, the device id and return page are read from session and kept in view
 * state. Ownership is then checked against the user's partner, and the hour, minute and second
 * lists are filled from that partner's settings or from defaults. On postback the action button
 * checks ownership again, turns the chosen lists into a lifetime and expiry, asks the auth server
 * for the password, and shows it with a copy button. Close hands the id back through session and
 * redirects to the stored return page.
 */
using System;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Drawing;
using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;

namespace VelraVio
{
    public class DeviceTempOtp : spCommonPage
    {
        #region controls
        protected UpdateProgress UpdateProgress2;
        protected HtmlForm form1;
        protected ScriptManager ScriptManager1;
        protected UpdatePanel UpdatePanel;
        protected PlaceHolder phErrorMsgBoxLocal;
        protected Label lblPageHeader;
        protected Label lblValidFor;
        protected Label lblTempOTPTimeHours;
        protected DropDownList ddlTempOTPTimeHours;
        protected Label lblTempOTPTimeMinutes;
        protected DropDownList ddlTempOTPTimeMins;
        protected Label lblTempOTPTimeSecs;
        protected DropDownList ddlTempOTPTimeSecs;
        protected Button btnAction;
        protected Button btnActionClose;
        protected HiddenField hdnTempOtp;
        protected HtmlButton btnCopyOtp;
        #endregion

        /// <summary>
        /// Toast text for a copied password, taken from the system messages by key.
        /// </summary>
        protected string CopiedToastMessage {
            get {
                // Encode string for safe embedding in JavaScript strings
                return HttpUtility.JavaScriptStringEncode(GetSystemMessage("frmTitleDeviceTempOTP_aspxMsgOTPCopied"));
            }
        }
        #region private properties
        /// <summary>
        /// -1 means no device was chosen, and Page_Load redirects to the device list if it is still
        /// -1 after reading session. Both fields start from these defaults on every request, so
        /// first load saves them in view state and postbacks restore them from it.
        /// </summary>
        private int _id = -1;
        private string _returnUrl = "devices.aspx";
        #endregion

        #region page load
        protected void Page_Load(object sender, EventArgs e)
        {
            CheckSession(this.GetType().Name, null);

            //just in case settings session to null
            SetCurrentTab(NavigationTabs.m_DeviceTab, null, null);

            if (!IsPostBack)
            {
                if (Session["FilterDeviceId"] != null)
                {
                    // If the session slot holds a value of another type, the cast throws and the
                    // exception is swallowed. _id then stays -1, which leads to the redirect
                    // below.
                    try
                    {
                        _id = (int)Session["FilterDeviceId"];
                    }
                    catch { }
                }
                if (Session["FilterDeviceTempOtpReturnPage"] != null)
                {
                    _returnUrl = (string)Session["FilterDeviceTempOtpReturnPage"];
                }
                Session["FilterDeviceCheckReturnPage"] = null;

                if (SyleLioUserRoleUtility.IsUserHelpDeskSupport(m_ospSession.CurrentUser) && SyleLioUserRoleUtility.IsUserHelpDeskManager(m_ospSession.CurrentUser) && _returnUrl.IsNullOrEmpty())
                {
                    _returnUrl = "partneruserdetailreadonly.aspx";
                }
                this.ViewState.Add("ReturnTo", _returnUrl);
                // With false, Redirect does not end the request, so the return is what stops the
                // rest of the load from running.
                if (_id == -1)
                {
                    Response.Redirect("devices.aspx", false);
                    return;
                }
                this.ViewState.Add("Id", _id);

                 this.lblValidFor.Text = GetSystemMessage("frmTitleDeviceTempOTP_aspxLabelValidFor");
                 this.lblTempOTPTimeMinutes.Text = GetSystemMessage("frmTitleDeviceTempOTP_aspxLabelMinuteAbreviation");
                 this.lblTempOTPTimeHours.Text = GetSystemMessage("frmTitleDeviceTempOTP_aspxLabelHourAbreviation");
                 this.lblTempOTPTimeSecs.Text = GetSystemMessage("frmTitleDeviceTempOTP_aspxLabelSecondAbreviation");

                // Checks ownership and fills the duration lists; it may itself redirect to
                // home.aspx.
                SetDataFields(_id);
            }
            else
            {
                // Postback path: values saved on first load are read back, because instance fields
                // do not survive between requests.
                _id = (int)this.ViewState["Id"];
                _returnUrl = (string)this.ViewState["ReturnTo"];
            }
            SetPageTitle();
        }
        #endregion

        #region additional interface methods
        /// <summary>
        /// Connects, loads the device, confirms the user may act on its partner, looks up the
        /// user's partner, computes the lifetime and then calls the auth server. A failed ownership
        /// check redirects, a failed auth-server call goes to an error toast, and other failures
        /// write into phErrorMsgBoxLocal.
        /// </summary>
        protected void btnAction_Click(object sender, EventArgs e)
        {
            Connection conn = new Connection();
            InterfaceDevice IfDevice = new InterfaceDevice();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    if (_id != -1)
                    {
                        TableDevice dv = IfDevice.FindDeviceById(conn, _id);
                        if (dv != null)
                        {
                            // do not allow someone from another partner to act on the device
                            if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) && dv.PartnerId.Value != m_ospSession.CurrentUser.PartnerId)
                            {
                                WriteRoleViolationAudit(this.GetType().Name, "invalid request");
                                Response.Redirect("home.aspx", false);
                                return;
                            }
                            InterfacePartner IfPartner = new InterfacePartner();
                            // Looked up by the current user's partner id and only checked for
                            // presence here; the password itself is created for the device's
                            // partner.
                            TablePartner partner = IfPartner.GetPartner(conn, m_ospSession.CurrentUser.PartnerId);
                            if (partner != null)
                            {
                                var authServerApi = new AuthServerApi
                                {
                                    AdminAuthRequest = true,
                                    IpAddressData = this.GetIpAddressData()
                                };
                                // Filled by GetExpirationDate through ref; it stays 0 if the list
                                // values cannot be read.
                                int totalSeconds = 0;
                                var expirationDate = this.GetExpirationDate(ref totalSeconds);

                                // Lifetimes under 30 seconds are refused before the auth server is
                                // called. For example, 0 h 0 min 20 s gives 20 and stops here, as
                                // does an unreadable selection, which leaves 0.
                                if (totalSeconds < 30)
                                {
                                    DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceTempOTP_aspxMsgOTPSecondsMinimum"), Color.Red, phErrorMsgBoxLocal);
                                    return;
                                }
                                // A null or empty result means failure, and authServerApi.ErrorMsg
                                // is then appended to the failure message.
                                var otp = authServerApi.CreateTemporaryOtp(conn, dv.PartnerId.Value, m_ospSession.CurrentUser.Id, dv.PrintedSerialNumber, expirationDate, totalSeconds);
                                if (!string.IsNullOrEmpty(otp))
                                {
                                    var msg = GetSystemMessage("frmTitleDeviceTempOTP_aspxMsgOTPGood");
                                    // %1 and %2 in the message template become the password and
                                    // the expiry, converted from server time to the user's time
                                    // zone and formatted for the current culture.
                                    msg = msg.Replace("%1", otp);
                                    msg = msg.Replace("%2", expirationDate.ConvertServerTimeToLocalTime(m_ospSession.TimeZone).ToString(CultureInfo.CurrentCulture));
                                    // The password goes into a hidden field and the copy button is
                                    // set to display, so the client side has both the value and
                                    // the control to copy it.
                                    hdnTempOtp.Value = otp;
                                    btnCopyOtp.Style["display"] = "inline-block"; // Show copy button

                                    // Toast notification for success
                                    this.AddToastSuccessMessage(this.Page, this.GetType(), msg);

                                    DisplayFormErrorMsg(msg, Color.Green, phErrorMsgBoxLocal);
                                }
                                else
                                {
                                    // Toast notification for error
                                    this.AddToastErrorMessage(this.Page, this.GetType(), GetSystemMessage("frmTitleDeviceDetail_aspxMsgOTPBad") + authServerApi.ErrorMsg);
                                }
                            }
                            else
                            {
                                DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceDetail_aspxMsgOTPBad") + IfPartner.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                            }
                        }
                        else
                        {
                            DisplayFormErrorMsg(IfDevice.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                        }
                    }
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                }
            }
            catch (Exception exc)
            {
                DisplayFormErrorMsg(exc.Message, Color.Red, phErrorMsgBoxLocal);
            }
            finally
            {
                // Runs even after the early returns inside try, so the connection is closed on
                // every path.
                conn.CloseConnection();
            }
        }
        /// <summary>
        /// Puts the id back in session so the return page can pick up the same device; passing true
        /// ends the response here.
        /// </summary>
        protected void btnAction_Close(object sender, EventArgs e)
        {
            Session["FilterDeviceId"] = this._id;
            Response.Redirect(_returnUrl, true);
        }

        /// <summary>
        /// Builds the lifetime from the three lists: 1 h, 2 min, 5 s gives TimeSpan 01:02:05,
        /// totalSeconds 3725, and an expiry 3725 seconds after the server's local now. If any step
        /// throws, the catch leaves totalSeconds unchanged and returns the current time.
        /// </summary>
        private DateTime GetExpirationDate(ref int totalSeconds)
        {
            var expirationDate = DateTime.Now;
            try
            {
                var hours = ddlTempOTPTimeHours.SelectedValue.ToInt32();
                var mins = ddlTempOTPTimeMins.SelectedValue.ToInt32();
                var secs = ddlTempOTPTimeSecs.SelectedValue.ToInt32();
                var t = new TimeSpan(hours, mins, secs);
                totalSeconds = (int)t.TotalSeconds;
                expirationDate = expirationDate.AddSeconds(totalSeconds);
            }
            catch { }
            return expirationDate;
        }

        /// <summary>
        /// Preselects the lists from the partner's lifetime in seconds, split by TimeSpan into
        /// hours, minutes and seconds; for example, 3725 gives 1, 2 and 5. With no stored lifetime
        /// the default is 0 h 0 min 30 s, the smallest lifetime btnAction_Click accepts. A null
        /// settings object leaves the lists unfilled.
        /// </summary>
        private void SetControls(TablePartnerSettings partnerSettings)
        {
            if (partnerSettings != null)
            {
                var h = 0;
                var m = 0;
                var s = 30;
                if (partnerSettings.TempOTPLifeTimeSeconds.HasValue)
                {
                    var t = new TimeSpan(0, 0, partnerSettings.TempOTPLifeTimeSeconds.Value);
                    h = t.Hours;
                    m = t.Minutes;
                    s = t.Seconds;
                }
                ddlTempOTPTimeHours.PopulateHours(h);
                ddlTempOTPTimeMins.PopulateMinutes(m);
                ddlTempOTPTimeSecs.PopulateSeconds(s);
            }
        }

        /// <summary>
        /// First-load counterpart of the action's checks. It loads the device, audits and redirects
        /// a non-super-admin whose partner differs, then fills the lists from the device partner's
        /// settings. If that partner has no settings, the default settings are used.
        /// </summary>
        private void SetDataFields(int deviceId)
        {
            Connection conn = new Connection();
            InterfaceDevice IfDevice = new InterfaceDevice();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    
                    if (deviceId != -1)
                    {
                        TableDevice dv = IfDevice.FindDeviceById(conn, deviceId);
                        if (dv != null)
                        {
                            // do not allow someone from another partner can change device
                            if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
                            {
                                if (dv.PartnerId.Value != m_ospSession.CurrentUser.PartnerId)
                                {
                                    WriteRoleViolationAudit(this.GetType().Name, "invalid request");
                                    Response.Redirect("home.aspx", false);
                                    return;
                                }
                            }

                            var ifSetting = new InterfacePartnerSettings();
                            var parnterSetting = ifSetting.FindPartnerSettingsByPartnerId(conn, dv.PartnerId.Value) ?? ifSetting.GetDefaultSettings();

                            SetControls(parnterSetting);
                        }
                        else
                        {
                            DisplayFormErrorMsg(IfDevice.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                        }
                    }
                    else
                    {
                        // An id of -1 reaching this point is audited as an invalid request and
                        // sent home.
                        WriteRoleViolationAudit(this.GetType().Name, "invalid request");
                        Response.Redirect("home.aspx", false);
                    }
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                }
            }
            catch (Exception exc)
            {
                DisplayFormErrorMsg(exc.Message, Color.Red, phErrorMsgBoxLocal);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Every visible text comes from the system messages by key.
        /// </summary>
        private void SetPageTitle()
        {
            this.Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleDeviceTempOTP_aspx");
            this.lblPageHeader.Text = GetSystemMessage("frmTitleDeviceTempOTP_aspx");
            this.btnAction.Text = GetSystemMessage("frmTitleDeviceDetail_aspxButtonTempOTP");
            this.btnActionClose.Text = GetSystemMessage("GEN_ButtonClose");
            this.btnCopyOtp.InnerText= GetSystemMessage("GEN_ButtonCopyOtp");
        }
        #endregion
    }
}
