/*
 * Third step of a device import wizard: it gathers token settings for a batch of devices and
 * imports the rows that earlier steps left in session state. On first load it resolves the
 * partner, fills the labels and dropdowns (from last-used values) and sets which fields are
 * enabled. On postback, btnAction_Click checks the drift and window size, builds a template device
 * from the chosen settings and passes it to the CSV importer with the session rows. It then writes
 * an audit record, stores the stats and errors in session and redirects to deviceimport4.aspx. The
 * drift row and the HMAC dropdown follow the selected OTP type, and the validation in
 * btnAction_Click depends on that.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Collections;
using System.Drawing;
using System.Text;

using SyleLioClassLib;
using SyleLioClassLib.Database;
using KeyManagement = SyleLioClassLib.Database.KeyProviderInfo;
using Util = SyleLioClassLib.Util;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Enums;


using SyleLioClassLib.Extensions;

namespace VelraVio
{
    public partial class deviceimport3 : VelraVio.spCommonPage
    {
        #region Members
        /// <summary>
        /// Partner preselected in the partner list; -1 means none. It is set only on the first
        /// load, because each request gets a new page instance, and SetControls reads it only on
        /// that load.
        /// </summary>
        private int _partnerId = -1;
        /// <summary>
        /// Import rows read from session on every request, so a postback sees whatever earlier
        /// wizard steps stored under this key.
        /// </summary>
        private ArrayList _importList = null;
        /// <summary>
        /// Companion list from session, passed unchanged to the importer together with the rows.
        /// </summary>
        private ArrayList _importListMap = null;

        #endregion Members

        #region Events

        /// <summary>
        /// Checks the session and role first, then reloads the import lists from session. Initial
        /// values are set only on the first request; later requests only reset the error colors
        /// before the title is applied.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // The session check uses this page's type name and the admin role list, so only those
            // roles get past this point.
            CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());

            SetCurrentTab(NavigationTabs.m_DeviceTab, NavigationTabs.m_DeviceTabImport);

            // These casts yield null if the earlier steps never stored the lists; btnAction_Click
            // later reads _importList.Count without a null check.
            _importList = (ArrayList)Session[@"device_import_data"];
            _importListMap = (ArrayList)Session[@"device_import_data_map"];

            // Control values survive postbacks through view state, so the labels and dropdowns are
            // filled only once.
            if (!IsPostBack)
            {
                // determine if session user is super admin
                IsSuperAdmin = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser);

                // if not super then force the filter to partner value
                if (!IsSuperAdmin)
                {
                    // A non-super admin is held to their own partner; any session filter is
                    // ignored.
                    _partnerId = m_ospSession.PartnerId;
                }
                else
                {
                    // A super admin gets the partner chosen on an earlier import, which
                    // btnAction_Click saves under this key; with no saved value the field stays
                    // -1.
                    if (Session[@"FilterPartnerId"] != null)
                    {
                        _partnerId = (int)Session[@"FilterPartnerId"];
                    }
                }

                lblDevice_Type.Text = GetSystemMessage("frmTitleDeviceDetail_aspxLabelDeviceType");
                lblOTP_Length.Text = GetSystemMessage("frmTitleDeviceDetail_aspxLabelOTPLength");
                lblOTP_Type.Text = GetSystemMessage("frmTitleDeviceDetail_aspxLabelOTPType");
                lblOTP_Window_Size.Text = GetSystemMessage("frmTitleDeviceDetail_aspxLabelOTPWindowSize");
                lblAddtionalComments.Text = GetSystemMessage("frmTitleBatchDetail_aspxLabelComments");
                lblOTP_Drift.Text = GetSystemMessage("frmTitleBatchDetail_aspxLabelAllowableDrift");
                lblDeviceStatus.Text = GetSystemMessage("frmTitleBatchDetail_aspxLabelDeviceStatus");
                lblOTP_HmacSha.Text = GetSystemMessage("frmTitleDeviceDetail_aspxLabelHmacSha");
                lblManufacturer.Text = GetSystemMessage("frmTitleDeviceImport3l_aspxLabelManufacturer");

                // SetDataFields below runs SetControls when the connection opens, and that writes
                // this box again, so this value remains only if SetControls never gets that far.
                tbxOTP_Window_SizeData.Text = @"60";
                // The drift default comes from the shared utility rather than a literal, so it
                // matches the default used elsewhere.
                tbxOTP_Drift.Text = Util.GetDefaultTotpTokenDriftUnits().ToString();
                // Must follow the label setup: SetControls ends in SetFieldUseability, which
                // overwrites the window size label with the text for the chosen OTP type.
                SetDataFields();
            }
            else
            {
                // Clears any red marking from a failed earlier attempt; btnAction_Click colors the
                // labels red again if validation still fails.
                lblOTP_Window_Size.ForeColor = Color.Black;
                lblOTP_Drift.ForeColor = Color.Black;
            }

            // Runs on every request, postbacks included, so the button texts and header are always
            // set.
            SetPageTitle();
        }
        #endregion Events

        #region Button Events

        /// <summary>
        /// Validates in order (drift, then window size) and returns at the first failure before
        /// opening any connection. It then resolves partner and key manager, builds a template
        /// device, runs the import, audits it and hands the results to the next step through
        /// session.
        /// </summary>
        protected void btnAction_Click(object sender, EventArgs e)
        {
           
            // go get our connection
            Connection conn = new Connection();

            // Device status is read before validation; a failed conversion here is not inside any
            // try in this method.
            Int16 deviceStatus = ddlDeviceStatusData.SelectedValue.ToInt16();
            Int16 driftValue = 0;
            Int16 windowSizeValue;

            // if the table row is not visible skip the setting of the value
            if (trDrift.Visible)
            {
                // validate the Drift is not negative
                bool driftIsGood = true;

                // When the drift row is hidden (OTP type None or OATH_C, see SetFieldUseability),
                // this block is skipped and driftValue stays 0. When it is shown, a conversion
                // exception counts as invalid just like a negative value.
                try
                {
                    driftValue = (tbxOTP_Drift.Text).ToInt16();
                    driftIsGood = (driftValue >= 0);
                }
                catch (Exception)
                {
                    driftIsGood = false;
                }

                // Shows the message, marks the label and stops; no connection has been opened yet.
                if (!driftIsGood)
                {
                    DisplayFormErrorMsg
                    (
                        GetSystemMessage("frmTitleDeviceImportPart3_aspxMsgDriftIsInvalid"),
                        Color.Red
                    );

                    lblOTP_Drift.ForeColor = Color.Red;
                    return;
                }
            }// end if

            // validate the window size //
            try
            {
                // convert to int and see if it throws an exception
                windowSizeValue = (tbxOTP_Window_SizeData.Text).ToInt16();

                // The lower bound is 30: for example 29 is rejected and 30 passes. No upper bound
                // is checked here beyond what fits in Int16.
                if (windowSizeValue < 30)
                {
                    DisplayFormErrorMsg
                    (
                        GetSystemMessage("frmTitleDeviceImportPart3_aspxMsgWindowToosmall"),
                        Color.Red
                    );

                    lblOTP_Window_Size.ForeColor = Color.Red;
                    return;
                }
            }
            catch (Exception)
            {
                // A window size that cannot be converted lands here. Because every failure path
                // returns, windowSizeValue is always assigned when execution continues.
                DisplayFormErrorMsg
                (
                    GetSystemMessage("frmTitleDeviceImportPart3_aspxMsgWindowInvalid"),
                    Color.Red
                );

                lblOTP_Window_Size.ForeColor = Color.Red;
                return;
            }
            
            // This outer try catches failures outside the inner try, for example converting the
            // partner dropdown value.
            try
            {
                // our partner id
                int partnerId = m_ospSession.PartnerId;

                // if the user is a super admin then use the partner selected rather
                // than the session partner
                if (SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
                {
                    // The super admin's choice is saved in session so the next visit to this page
                    // preselects the same partner (see Page_Load).
                    partnerId = ddlClientData.SelectedValue.ToInt32();
                    Session[@"FilterPartnerId"] = partnerId;
                }

                try
                {
                    // open the connection
                    if (conn.Connect())
                    {
                        // Connect must succeed before OpenConnection is called. The finally block
                        // below closes the connection on every path, including the early return
                        // and the redirect.
                        conn.OpenConnection();

                        // results 
                        ImportResults importResults = new ImportResults();
                        // Passed to the importer to collect per-row failures. It is stored in
                        // session as the error list for deviceimport4.aspx.
                        importResults.ImportType = ImportResults.ImportResultsType.EmailAddress;

                        // generate our device stats data
                        InterfaceDevice policyTable = new InterfaceDevice();

                        // do the validation inside of a transaction
                        InterfaceDevice interfaceDevice = new InterfaceDevice();

                        // get our key handler
                        KeyManagement keyManager;

                        // if this is the super admin then we get our key handler for the selected organization
                        if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
                        {
                            // fill in our key manager
                            keyManager = m_ospSession.KeyManager;
                        }
                        else
                        {
                            // get the key handler
                            keyManager = new InterfacePartnerSettings().GetKeyProviderInfo(conn, partnerId);
                        }

                        // Merges the OTP type and HMAC dropdowns into one stored type. For
                        // example, OATH_T with HMAC 256 becomes OATH_T_SHA256.
                        int otpType = GetOtpTypeFromHmacSha(ddlOTP_TypeData.SelectedValue.ToInt16(), ddlOTP_HmacSha.SelectedValue.ToInt16());

                        // Builds the template device from the form settings and the partner's key
                        // manager. The importer copies its settings onto each imported row; drift
                        // is 0 here when the drift row was hidden.
                        TableDevice tableDevice = policyTable.CreateDefaultDevice
                        (
                            conn,
                            keyManager,
                            partnerId,
                            -1,
                            -1,
                            ddlDevice_TypeData.SelectedValue.ToInt16(),
                            otpType,
                            windowSizeValue,
                            ddlOTP_LengthData.SelectedValue.ToInt16(),
                            null,
                            null,
                            null,
                            null,
                            null,
                            deviceStatus,
                            driftValue,
                            new MobileUsage(MobileUsage.FlagsEnum.Otp),
                            string.Empty,
                            string.Empty
                            );

                        // The flag from the earlier step says whether the first CSV record is
                        // skipped. If that key was never set, no record is skipped.
                        bool ignoreFirst = false;

                        if (Session[@"device_import_data_ignore_first_record"] != null)
                        {
                            ignoreFirst = (bool)Session[@"device_import_data_ignore_first_record"];
                        }

                        // mark our start time
                        string processStartTime = DateTime.Now.ConvertServerTimeToLocalTime(m_ospSession.TimeZone).ToLongTimeString();

                        // start
                        InterfaceDevice.ImportDeviceStats stats = interfaceDevice.ImportDevicesFromCsv
                        (
                            conn,
                            m_ospSession.CurrentUser,
                            partnerId,
                            _importList,
                            _importListMap,
                            importResults,
                            ignoreFirst,
                            tableDevice,
                            false,
                            tbxAddtionalComments.Text,
                            tbxTokenAlias.Text.Trim()
                        );

                        // Saves the chosen settings through the response so SetControls can
                        // preselect them on the next import; this happens even when the import
                        // reports an unexpected exception.
                        UserUiSettings.SaveImportDeviceLastUsedDeviceType(Response, ddlDevice_TypeData.SelectedValue);
                        UserUiSettings.SaveImportDeviceLastUsedOtpLength(Response, ddlOTP_LengthData.SelectedValue);
                        UserUiSettings.SaveImportDeviceLastUsedOtpHmacSha(Response, ddlOTP_HmacSha.SelectedValue);
                        UserUiSettings.SaveImportDeviceLastUsedOtpType(Response, ddlOTP_TypeData.SelectedValue);

                        // set the proper time
                        Session[@"import_end_time"] = DateTime.Now.ConvertServerTimeToLocalTime(m_ospSession.TimeZone).ToLongTimeString();

                        // set end time
                        string processEndTime = DateTime.Now.ConvertServerTimeToLocalTime(m_ospSession.TimeZone).ToLongTimeString();

                        // define the result codes
                        AuditResultCode resultCode = (stats.DeviceAddErrorCount == 0) ? AuditResultCode.Success : AuditResultCode.DeviceInvalid;
                        // Any failed row downgrades the audit to DeviceInvalid/Error. An
                        // unexpected exception overrides both below with DatabaseError/Exception
                        // and attaches the importer's last error.
                        AuditSeverity severity = (stats.DeviceAddErrorCount == 0) ? AuditSeverity.InfoLow : AuditSeverity.Error;

                        // audit record
                        WriteModifiedObjectAuditRecord
                        (
                            conn,
                            partnerId,
                            stats.UnexpectedException ? AuditResultCode.DatabaseError : resultCode,
                            stats.UnexpectedException ? AuditSeverity.Exception : severity,
                            AuditObjectType.Token,
                            AuditObjectAction.Add,
                            FormatAuditMessage
                            (
                                stats,
                                (string)Session[@"device_import_filename"],
                                _importList.Count,
                                stats.DeviceAddSuccessCount,
                                stats.DeviceAddErrorCount,
                                processStartTime,
                                processEndTime
                            ),
                            stats.UnexpectedException ? interfaceDevice.GetLastError() : string.Empty
                        );

                        // set a valid return code //
                        if (stats.UnexpectedException)
                        {
                            // The connection is still closed by the finally block. The stats are
                            // not put in session on this path.
                            DisplayFormErrorMsg(interfaceDevice.GetLastError(), Color.Red);
                            return;
                        }

                        // no errors so far //
                        // set the resulting data
                        Session[@"device_import_stats"] = stats;
                        // The next wizard step reads both values from session, so they must be set
                        // before the redirect.
                        Session[@"device_import_error_list"] = importResults;

                        // Passing false does not end the response at once, so no abort exception
                        // reaches the catch below and the finally still closes the connection.
                        Response.Redirect(@"deviceimport4.aspx", false);
                    }
                    else
                    {
                        DisplayFormErrorMsg(conn.GetLastError(), Color.Red);
                    }//end if
                }
                catch (Exception ex)
                {
                    // Any exception inside the connection block is shown as its raw message; no
                    // audit record is written on this path.
                    DisplayFormErrorMsg(ex.Message, Color.Red);
                }
                finally
                {
                    // Runs even if Connect failed. CloseConnection is assumed to cope with a
                    // connection that was never opened.
                    conn.CloseConnection();
                }//end trycatch
            }
            catch (Exception ex)
            {
                // Reports with the window size message key and colors the box red, whatever the
                // actual cause in the outer block.
                DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceImportPart3_aspxMsgWindowSizeInvalid"), Color.Red);
                tbxOTP_Window_SizeData.ForeColor = Color.Red;
            }
        }

        /// <summary>
        /// Returns a formated message for the audit log based on the current settings..
        /// </summary>
        /// <param name="stats"></param>
        /// <param name="importFileName"></param>
        /// <param name="usersCount"></param>
        /// <param name="recordsAdd"></param>
        /// <param name="recordsWithError"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        protected string FormatAuditMessage(InterfaceDevice.ImportDeviceStats stats, string importFileName, int usersCount, int recordsAdd, int recordsWithError, string startTime, string endTime)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@"Import ");

            // if the import failed nothing to report this is covered by the exception in logs
            if (stats.UnexpectedException)
            {
                // On an unexpected exception the message is just "Import "; the details go to the
                // audit record's error field instead.
                return sb.ToString();
            }

            // success with one or more errors
            sb.Append(FormatAuditModificationChangeItem(@"Import File Name:", importFileName));
            // Each item pairs a label with a value. The totals come from the caller, while the
            // settings below are read straight from the controls, so this must run in the same
            // request as the import.
            sb.Append(FormatAuditModificationChangeItem(GetSystemMessage(@"frmTitlePartnerUserImportPart4_aspxLabelTotalRecords"), usersCount.ToString()));
            sb.Append(FormatAuditModificationChangeItem(GetSystemMessage(@"frmTitlePartnerUserImportPart4_aspxLabelRecordsAdded"), recordsAdd.ToString()));
            sb.Append(FormatAuditModificationChangeItem(GetSystemMessage(@"frmTitlePartnerUserImportPart4_aspxLabelRecordsWithErrors"), recordsWithError.ToString()));
            sb.Append(FormatAuditModificationChangeItem(GetSystemMessage(@"frmTitlePartnerUserImportPart4_aspxLabelStartTime"), startTime));
            sb.Append(FormatAuditModificationChangeItem(GetSystemMessage(@"frmTitlePartnerUserImportPart4_aspxLabelEndTimeTime"), endTime));
            // The device settings use this page's own label texts, so the audit wording matches
            // what the user saw.
            sb.Append(FormatAuditModificationChangeItem(lblDevice_Type.Text, ddlDevice_TypeData.SelectedItem.Text));
            sb.Append(FormatAuditModificationChangeItem(lblOTP_Length.Text, ddlOTP_LengthData.SelectedItem.Text));
            sb.Append(FormatAuditModificationChangeItem(lblOTP_Type.Text, ddlOTP_TypeData.SelectedItem.Text));
            sb.Append(FormatAuditModificationChangeItem(lblOTP_Window_Size.Text, tbxOTP_Window_SizeData.Text));
            sb.Append(FormatAuditModificationChangeItem(lblManufacturer.Text, ddlManufacturerData.SelectedItem.Text));
            sb.Append(FormatAuditModificationChangeItem(lblOTP_HmacSha.Text, ddlOTP_HmacSha.SelectedItem.Text));
            sb.Append(FormatAuditModificationChangeItem(lblOTP_Drift.Text, tbxOTP_Drift.Text));
            sb.Append(FormatAuditModificationChangeItem(lblDeviceStatus.Text, ddlDeviceStatusData.SelectedItem.Text));
            sb.Append(FormatAuditModificationChangeItem(lblTokenAlias.Text, tbxTokenAlias.Text));
            sb.Append(FormatAuditModificationChangeItem(lblAddtionalComments.Text, tbxAddtionalComments.Text));

            return (sb.ToString());
        }

        /// <summary>
        /// Clears the import session keys before going back to the device list, so a new import
        /// does not reuse old rows.
        /// </summary>
        protected void btnAction_Close(object sender, EventArgs e)
        {
            // remove the stuff
            Session[@"device_import_data_map"] = null;
            // The ignore-first flag and the stored stats and error list are not cleared here.
            Session[@"device_import_data"] = null;
            Session[@"device_import_line_size"] = null;
            Session[@"device_import_filename"] = null;
            Session[@"device_import_data_map"] = null;

            Response.Redirect(@"devices.aspx", false);
        }

        /// <summary>
        /// Event that occurs when the user selects an option from the Device_Type drop down list.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void ddlDevice_TypeData_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The desktop TOTP type gets restricted length and type lists with "-1" selected (the
            // options given are Item8 and TOTP128Counter). Any other type falls back to the full
            // lists with length 6 and type "0" selected.
            if (ddlDevice_TypeData.SelectedValue.ToInt16() == (short)DeviceTypesEnum.SurePassIdDesktopTOTP)
            {
                // populate the OTP length values
                ddlOTP_LengthData.PopulateOtpLength(@"-1", OTPLengthOptionsEnum.Item8);

                // populate our OTP drop down list
                ddlOTP_TypeData.PopulateOtpType(@"-1", OTPTypeOptionsEnum.TOTP128Counter, false);
            }
            else
            {
                // populate the OTP length values to length 6
                ddlOTP_LengthData.PopulateOtpLength(@"6");

                // populate our OTP drop down list
                ddlOTP_TypeData.PopulateOtpType(@"0");
            }

            // Refreshes the drift row and the HMAC dropdown for the newly selected OTP type.
            SetFieldUseability();
        }

        /// <summary>
        /// Event that occurs when the user selects an option from the OTP_Type drop down list.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void ddlOTP_TypeData_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetFieldUseability();
        }

        #endregion Button Events

        #region Methods

        /// <summary>
        /// Pure mapping with no page state, so it can be called as a static helper. Only OATH_C and
        /// OATH_T combined with HMAC Item1 or Item256 change; for example OATH_C with Item1 returns
        /// OATH_C_SHA1.
        /// </summary>
        internal static int GetOtpTypeFromHmacSha(int otpType, int hmacSha)
        {
            switch (otpType)
            {
                case (int)OTPTypesEnum.OATH_C:
                    if (hmacSha == (int)HmacShaTypesEnum.Item1)
                    {
                        return (int)OTPTypesEnum.OATH_C_SHA1;
                    }
                    if (hmacSha == (int)HmacShaTypesEnum.Item256)
                    {
                        return (int)OTPTypesEnum.OATH_C_SHA256;
                    }
                    // An OATH type with any other HMAC value falls through and comes back
                    // unchanged.
                    break;
                case (int)OTPTypesEnum.OATH_T:
                    if (hmacSha == (int)HmacShaTypesEnum.Item1)
                    {
                        return (int)OTPTypesEnum.OATH_T_SHA1;
                    }
                    if (hmacSha == (int)HmacShaTypesEnum.Item256)
                    {
                        return (int)OTPTypesEnum.OATH_T_SHA256;
                    }
                    break;
            }

            // Every other OTP type is returned as passed, and hmacSha is ignored.
            return otpType;
        }

        /// <summary>
        /// Sets the Device_Type drop down list control values.
        /// </summary>
        private void SetControls(Connection conn)
        {
            // Each dropdown prefers the value saved by the last import and falls back to a fixed
            // default when none was saved (mobile app device, OATH_T, length 6).
            string deviceType = UserUiSettings.GetImportDeviceLastUsedDeviceType(Request);
            if (deviceType.IsNullOrEmpty())
            {
                deviceType = ((int)DeviceTypesEnum.SurePassIdMobileApp).ToString(@"D");
            }

            string otpType = UserUiSettings.GetImportDeviceLastUsedOtpType(Request);
            if (otpType.IsNullOrEmpty())
            {
                otpType = ((int)OTPTypesEnum.OATH_T).ToString(@"D");
            }

            string otpLength = UserUiSettings.GetImportUserLastUsedOtpLength(Request);
            if (otpLength.IsNullOrEmpty())
            {
                otpLength = @"6";
            }

            ddlDevice_TypeData.PopulateDeviceType(deviceType, DeviceTypeOptionsEnum.ShowAll);
            ddlOTP_LengthData.PopulateOtpLength(otpLength);
            ddlOTP_TypeData.PopulateOtpType(otpType);
            ddlOTP_HmacSha.PopulateOtpHmacSha();
            ddlDeviceStatusData.PopulateDeviceEnabledStatus(((int)DeviceEnabledStatusEnum.Enabled).ToString(), false);

            // if this is the super admin then we create the organization list
            if (SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
            {
                lblClient.Text = GetSystemMessage(@"GEN_LabelPartner");

                // _partnerId, set in Page_Load, chooses the preselected partner; -1 leaves no
                // saved choice.
                SyleLioControlUtility.PopulatePartner(conn, ddlClientData, _partnerId, false);
            }

            // window size
            tbxOTP_Window_SizeData.Text = @"30";

            // manufacturer
            ddlManufacturerData.PopulateManufacturer(@"-1");

            // Called last because it reads the OTP type dropdown filled above.
            SetFieldUseability();
        }

        /// <summary>
        /// Sets the values of all the data fields on the form.
        /// </summary>
        private void SetDataFields()
        {
            // go get our connection
            Connection conn = new Connection();

            try
            {
                // Shared open/close pattern: controls are filled only when Connect succeeds, and
                // failures are shown on the form instead of thrown.
                if (conn.Connect())
                {
                    conn.OpenConnection();
                    SetControls(conn);
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red);
                }//end if
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red);
            }
            finally
            {
                // Closes the connection whether SetControls completed, Connect failed or an
                // exception was caught.
                conn.CloseConnection();
            }//end trycatch
        }

        /// <summary>
        /// Sets the availability status of the device attribute UI controls.
        /// </summary>
        private void SetFieldUseability()
        {
            // Reads the OTP type from the dropdown, so the dropdown must already be populated when
            // this is called.
            Int16 otpType = ddlOTP_TypeData.SelectedValue.ToInt16();

            // Counter based and fixed value need special handling //
            if (otpType == (Int16)OTPTypesEnum.None || otpType == (Int16)OTPTypesEnum.OATH_C)
            {
                // For None and counter-based OATH_C the drift row is hidden, so btnAction_Click
                // skips drift validation and sends 0. The label shows the window size text.
                trDrift.Visible = false;
                lblOTP_Window_Size.Text = lblOTP_Window_Size.Text = GetSystemMessage("frmTitleDeviceDetail_aspxLabelOTPWindowSize");
            }
            else
            {
                // Every other type shows the drift row and relabels the window size field as the
                // time step.
                trDrift.Visible = true;
                lblOTP_Window_Size.Text = lblOTP_Window_Size.Text = GetSystemMessage("frmTitleDeviceDetail_aspxLabelOTPTimeStep");
            }

            // HMAC SHA FUNCTION OPTIONS //
            switch ((OTPTypesEnum)otpType)
            {
                case OTPTypesEnum.OATH_C_SHA1:
                case OTPTypesEnum.OATH_C_SHA256:
                case OTPTypesEnum.OATH_T_SHA1:
                case OTPTypesEnum.OATH_T_SHA256:
                case OTPTypesEnum.OATH_C:
                case OTPTypesEnum.OATH_T:
                    // The HMAC choice is available for the OATH types; GetOtpTypeFromHmacSha
                    // combines it with the OTP type when the import runs.
                    ddlOTP_HmacSha.Enabled = true;
                    break;
                default:
                    // For other types, the HMAC dropdown is reset to its first entry and disabled.
                    ddlOTP_HmacSha.SelectedIndex = 0;
                    ddlOTP_HmacSha.Enabled = false;
                    break;
            }
        }

        private void SetPageTitle()
        {
            btnAction.Text = GetSystemMessage("GEN_ButtonImport");
            btnClose.Text = GetSystemMessage("GEN_ButtonClose");
            // The title joins the prefix and the page name with " :: ".
            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleDeviceImport_aspx");
            lblPageHeader.Text = GetSystemMessage("frmTitleDeviceImportPart3_aspx");
        }

        #endregion Methods
    }
}
