using System;
using System.Drawing;
using System.Linq;
using System.Web.UI.WebControls;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;

namespace VelraVio
{
    /// <summary>
    /// A token (devicedetail.aspx): a new one (id -1) of the tenant, for the user or into the batch
    /// the session names, or an existing one, its settings, status and user saved, with the links
    /// to the pages that act on it and come back here.
    /// </summary>
    public partial class DeviceDetail : spCommonPage
    {
        private int _id = -1;
        private int _partnerId = -1;
        private int _partnerUserId = -1;
        private int _batchId = -1;

        /// <summary>-1 means a new token; IsUpdate holds for a stored one.</summary>
        public bool IsUpdate
        {
            get { return _id > 0; }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // the roles of the other pages that add tokens
            CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());

            if (!IsPostBack)
            {
                // the admin's own tenant; a super admin's chosen one
                _partnerId = m_ospSession.PartnerId;
                if (SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) && Session["FilterPartnerId"] != null)
                {
                    _partnerId = (int)Session["FilterPartnerId"];
                }

                // the menu's and the list's New link give ?Id=-1; the other pages name the token,
                // and a new token's user or batch, in the session
                if (Request.QueryString["Id"] != null)
                {
                    _id = Request.QueryString["Id"].ToInt32();
                }
                else if (Session["FilterDeviceId"] != null)
                {
                    _id = (int)Session["FilterDeviceId"];
                    _partnerUserId = Session["FilterDevicePartnerUserId"] as int? ?? -1;
                    _batchId = Session["FilterDeviceBatchId"] as int? ?? -1;
                }

                SetDataFields();
                ViewState["Id"] = _id;
                ViewState["PartnerId"] = _partnerId;
                ViewState["BatchId"] = _batchId;
            }
            else
            {
                // the token and its tenant and batch, kept from the first load
                _id = (int)ViewState["Id"];
                _partnerId = (int)ViewState["PartnerId"];
                _batchId = (int)ViewState["BatchId"];
                lblPrinted_Serial_Number.ForeColor = Color.Black;
            }

            SetCurrentTab(NavigationTabs.m_DeviceTab, IsUpdate ? NavigationTabs.m_DeviceTabDetail : NavigationTabs.m_DeviceTabNew);
            SetFieldUseability();
            SetPageTitle();
        }

        /// <summary>Adds the new token, or saves the settings, status and user of the stored one.</summary>
        protected void btnAction_Click(object sender, EventArgs e)
        {
            bool isNew = !IsUpdate;
            string serialNumber = tbxPrinted_Serial_NumberData.Text.Trim();
            short windowSize;
            short drift = 0;

            // the serial number is needed
            if (serialNumber.IsNullOrEmpty())
            {
                lblPrinted_Serial_Number.ForeColor = Color.Red;
                DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceAssign_aspxMsgInvalidBlankSerialNumber"), Color.Red, phErrorMsgBoxLocal);
                return;
            }

            // the window (time step) is a number; the drift too, where the code type has one
            if (!short.TryParse(tbxOTP_Window_SizeData.Text, out windowSize) || windowSize < 1)
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceImportPart3_aspxMsgWindowInvalid"), Color.Red, phErrorMsgBoxLocal);
                return;
            }
            if (trDrift.Visible && (!short.TryParse(tbxOTP_Drift.Text, out drift) || drift < 0))
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceImportPart3_aspxMsgDriftIsInvalid"), Color.Red, phErrorMsgBoxLocal);
                return;
            }

            // the user chosen (-1: none)
            int partnerUserId = ddlAssigned_Partner_User_IdData.SelectedValue.ToInt32();
            int? assignedPartnerUserId = partnerUserId == -1 ? (int?)null : partnerUserId;

            Connection conn = new Connection();
            InterfaceDevice iface = new InterfaceDevice();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    bool result;
                    if (!isNew)
                    {
                        // the stored token with the settings, status and user of the form
                        TableDevice device = iface.FindDeviceById(conn, _id);
                        if (device == null)
                        {
                            DisplayFormErrorMsg(iface.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                            return;
                        }
                        device.OTPLength = ddlOTP_LengthData.SelectedValue.ToInt16();
                        device.OTPWindowSize = windowSize;
                        device.TimeDrift = drift;
                        device.Status = ddlDeviceStatusData.SelectedValue.ToInt16();
                        device.AssignedPartnerUserId = assignedPartnerUserId;
                        result = iface.UpdateDevice(conn, device) && iface.UpdateDeviceSettings(conn, device);
                    }
                    else
                    {
                        // the serial number must be new
                        if (iface.FindDeviceByPrintedSerialNumber(conn, serialNumber) != null)
                        {
                            lblPrinted_Serial_Number.ForeColor = Color.Red;
                            DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceDetail_aspxMsgDuplicateSerialNumber").Replace("%1", serialNumber), Color.Red, phErrorMsgBoxLocal);
                            return;
                        }

                        // the key, in hex (none when left empty)
                        string keyHex = tbxSecretKeyData.Text.Replace(" ", string.Empty);
                        if (keyHex.Length % 2 != 0 || !keyHex.All(Uri.IsHexDigit))
                        {
                            DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceDetail_aspxMsgInvalidSecretKey"), Color.Red, phErrorMsgBoxLocal);
                            return;
                        }

                        // the token as the import makes one (the hash folded into the code type, the key kept as
                        // the tenant keeps keys), for the user and into the batch
                        int otpType = deviceimport3.GetOtpTypeFromHmacSha(ddlOTP_TypeData.SelectedValue.ToInt16(), ddlOTP_HmacSha.SelectedValue.ToInt16());
                        TableDevice device = iface.CreateDefaultDevice(conn, new InterfacePartnerSettings().GetKeyProviderInfo(conn, _partnerId), _partnerId, -1,
                            _batchId, ddlDevice_TypeData.SelectedValue.ToInt16(), otpType, windowSize, ddlOTP_LengthData.SelectedValue.ToInt16(), keyHex,
                            serialNumber, null, null, null, ddlDeviceStatusData.SelectedValue.ToInt16(), drift, new MobileUsage(MobileUsage.FlagsEnum.Otp));
                        device.AssignedPartnerUserId = assignedPartnerUserId;
                        result = iface.AddDevice(conn, device);

                        // the page shows the stored token from now on
                        if (result)
                        {
                            _id = device.Id;
                            ViewState["Id"] = _id;
                        }
                    }

                    // the outcome, audited as the other token pages do
                    if (result)
                    {
                        AddToastSuccessMessage(Page, GetType(), GetSystemMessage(isNew ? "TokenAddSucceeded" : "TokenUpdateSucceeded"));
                    }
                    else
                    {
                        DisplayFormErrorMsg(iface.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                    }
                    WriteModifiedObjectAuditRecord(conn, _partnerId, result ? AuditResultCode.Success : AuditResultCode.DatabaseError,
                        result ? AuditSeverity.Information : AuditSeverity.Warning, AuditObjectType.Token,
                        isNew ? AuditObjectAction.Add : AuditObjectAction.Update, serialNumber, result ? string.Empty : iface.GetLastError());
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal);
            }
            finally
            {
                conn.CloseConnection();
            }

            // the stored token as it is now
            if (IsUpdate)
            {
                SetDataFields();
            }
        }

        protected void btnAction_Close(object sender, EventArgs e)
        {
            Response.Redirect("devices.aspx", false);
        }

        /// <summary>
        /// A link to a page that acts on the token (CommandName): the page reads the token from the
        /// session and comes back here through its return page's session key (CommandArgument).
        /// </summary>
        protected void hplDevicePage_Command(object sender, CommandEventArgs e)
        {
            // the token, and this page to come back to
            Session["FilterDeviceId"] = _id;
            if (!e.CommandArgument.ToString().IsNullOrEmpty())
            {
                Session[e.CommandArgument.ToString()] = "devicedetail.aspx";
            }
            Response.Redirect(e.CommandName, true);
        }

        /// <summary>Fills the form with the stored token, or a new token's defaults.</summary>
        private void SetDataFields()
        {
            Connection conn = new Connection();
            InterfaceDevice iface = new InterfaceDevice();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    // a new token: an OATH time token of six digits for the session's user
                    TableDevice device = new TableDevice
                    {
                        DeviceType = (short)DeviceTypesEnum.OathHard,
                        OTPType = (int)OTPTypesEnum.OATH_T_SHA1,
                        OTPLength = 6,
                        OTPWindowSize = 30,
                        TimeDrift = (short)SyleLioClassLib.Util.GetDefaultTotpTokenDriftUnits(),
                        Status = (short)DeviceEnabledStatusEnum.Enabled,
                        AssignedPartnerUserId = _partnerUserId
                    };
                    if (IsUpdate)
                    {
                        device = iface.FindDeviceById(conn, _id);
                        if (device == null)
                        {
                            DisplayFormErrorMsg(iface.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                            return;
                        }

                        // an admin opens the tokens of its own tenant only
                        if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) && device.PartnerId != m_ospSession.CurrentUser.PartnerId)
                        {
                            WriteRoleViolationAudit(GetType().Name, "invalid request");
                            Response.Redirect("home.aspx", false);
                            return;
                        }
                        _partnerId = device.PartnerId ?? _partnerId;
                    }

                    // the serial number and key of a new token; a stored one keeps them
                    tbxPrinted_Serial_NumberData.Text = device.PrintedSerialNumber;
                    tbxPrinted_Serial_NumberData.Enabled = !IsUpdate;
                    trSecretKey.Visible = !IsUpdate;

                    // kind, code type and hash (the stored type shown as event or time with its hash); a stored
                    // token keeps them, as its codes follow from them and its key
                    ddlDevice_TypeData.PopulateDeviceType(device.DeviceType.ToString(), DeviceTypeOptionsEnum.ShowAll);
                    ddlOTP_TypeData.PopulateOtpType(((int)(OTPTypeExtensions.IsTokenTimeBased(device.OTPType) ? OTPTypesEnum.OATH_T : OTPTypesEnum.OATH_C)).ToString());
                    ddlOTP_HmacSha.PopulateOtpHmacSha();
                    if (device.OTPType == (int)OTPTypesEnum.OATH_C_SHA256 || device.OTPType == (int)OTPTypesEnum.OATH_T_SHA256)
                    {
                        ddlOTP_HmacSha.SelectedValue = ((int)HmacShaTypesEnum.Item256).ToString();
                    }
                    ddlDevice_TypeData.Enabled = !IsUpdate;
                    ddlOTP_TypeData.Enabled = !IsUpdate;
                    ddlOTP_HmacSha.Enabled = !IsUpdate;

                    // the settings, status and user
                    ddlOTP_LengthData.PopulateOtpLength(device.OTPLength.ToString());
                    tbxOTP_Window_SizeData.Text = device.OTPWindowSize.ToString();
                    tbxOTP_Drift.Text = device.TimeDrift.ToString();
                    ddlDeviceStatusData.PopulateDeviceEnabledStatus(device.Status.ToString(), false);
                    DuplicateDevice.PopulatePartnerUser(conn, ddlAssigned_Partner_User_IdData, _partnerId, device.AssignedPartnerUserId ?? -1, string.Empty);

                    // the pages that act on a stored token: move for a super admin, print for a matrix card
                    phDeviceLinks.Visible = IsUpdate;
                    hplMove.Visible = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser);
                    hplCardPrint.Visible = device.DeviceType == (short)DeviceTypesEnum.MatrixCard;
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>A time token has a time step and a drift; an event token a window of codes ahead.</summary>
        private void SetFieldUseability()
        {
            bool timeBased = ddlOTP_TypeData.SelectedValue == ((int)OTPTypesEnum.OATH_T).ToString();
            lblOTP_Window_Size.Text = GetSystemMessage(timeBased ? "frmTitleDeviceDetail_aspxLabelOTPTimeStep" : "frmTitleDeviceDetail_aspxLabelOTPWindowSize");
            trDrift.Visible = timeBased;
        }

        /// <summary>The page's texts.</summary>
        private void SetPageTitle()
        {
            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleDeviceDetail_aspx");
            lblPageHeader.Text = GetSystemMessage("frmTitleDeviceDetail_aspx");
            lblPrinted_Serial_Number.Text = GetSystemMessage("frmTitleDeviceDetail_aspxLabelPrintedSerialNumber");
            lblDevice_Type.Text = GetSystemMessage("frmTitleDeviceDetail_aspxLabelDeviceType");
            lblOTP_Type.Text = GetSystemMessage("frmTitleDeviceDetail_aspxLabelOTPType");
            lblOTP_HmacSha.Text = GetSystemMessage("frmTitleDeviceDetail_aspxLabelHmacSha");
            lblOTP_Length.Text = GetSystemMessage("frmTitleDeviceDetail_aspxLabelOTPLength");
            lblOTP_Drift.Text = GetSystemMessage("frmTitleBatchDetail_aspxLabelAllowableDrift");
            lblSecretKey.Text = GetSystemMessage("GEN_LabelDeviceImportSecretKey");
            lblDeviceStatus.Text = GetSystemMessage("frmTitleDeviceDetail_aspxLabelStatus");
            lblPartnerUserName.Text = GetSystemMessage("GEN_LabelUser");
            hplCheckOtp.Text = GetSystemMessage("frmTitleDeviceDetail_aspxButtonCheckOTP");
            hplResync.Text = GetSystemMessage("frmTitleDeviceReSyncOTP_aspxButtonReSyncOTP");
            hplTempOtp.Text = GetSystemMessage("frmTitleDeviceDetail_aspxButtonTempOTP");
            hplAssign.Text = GetSystemMessage("frmTitleDeviceAssign_aspxButtonAssign");
            hplMove.Text = GetSystemMessage("frmTitleDeviceMove_aspxButtonMove");
            hplDuplicate.Text = GetSystemMessage("frmTitleDeviceDuplicateButtonAssign");
            hplCardPrint.Text = GetSystemMessage("frmTitleCardPrintDetailPrint_aspx");
            btnAction.Text = GetSystemMessage("GEN_ButtonSave");
            btnActionClose.Text = GetSystemMessage("GEN_ButtonClose");
        }
    }
}
