/*
 * Runs one step of a device import. On first load it fills the partner, OTP length and
 * manufacturer lists. On Import it builds a default device and passes the CSV rows and column map
 * held in session to ImportDevicesFromCsv. When that call reports no unexpected exception, the
 * statistics and results go into session and the user moves to deviceimport4.aspx. Close clears
 * the import session keys and returns to devices.aspx. Super admins pick the partner whose id and
 * keys are used, while other users work with their own session partner.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using SyleLioClassLib.Database;
using SyleLioClassLib;
using KeyManagement = SyleLioClassLib.Database.KeyProviderInfo;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Constants;

namespace VelraVio
{
    public partial class Deviceimport3Matrix : spCommonPage
    {
        // class member variables

        private ArrayList _importList = null;
        /// <summary>
        /// Both lists are read again from session on every request, because page fields do not
        /// outlive a request. Either one is null when its session key is absent or has been cleared
        /// by btnAction_Close.
        /// </summary>
        private ArrayList _importListMap = null;

        // initialization functions

        protected void Page_Load(object sender, EventArgs e)
        {
            // The session is checked against the admin role list before any other work on the
            // page.
            CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());

            SetCurrentTab(NavigationTabs.m_DeviceTab, NavigationTabs.m_DeviceTabImport);

            _importList = (ArrayList)Session["device_import_data"];
            _importListMap = (ArrayList)Session["device_import_data_map"];

            // The lists and labels are filled only on first load, so a postback neither
            // repopulates them nor resets the user's choices.
            if (!IsPostBack)
            {
                IsSuperAdmin = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser);

                lblAddtionalComments.Text = GetSystemMessage("frmTitleBatchDetail_aspxLabelComments");
                lblManufacturer.Text = GetSystemMessage("frmTitleDeviceImport3l_aspxLabelManufacturer");
                lblOTP_Length.Text = GetSystemMessage("frmTitleDeviceDetail_aspxLabelOTPLength");

                SetDataFields();
            }

            // Button texts and titles are set again on every request, postbacks included.
            SetPageTitle();
        }

        protected void btnAction_Click(Object sender, EventArgs e)
        {
            Connection conn = new Connection();
            int partnerId;
            short type = 0;
            short fileSetType = 30;

            partnerId = m_ospSession.PartnerId;

            // Super admins import for the partner chosen in ddlClientData. SetControls fills that
            // list only for them, so other users never read it and keep the session's partner.
            if (SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
            {
                partnerId = ddlClientData.SelectedValue.ToInt32();
            }

            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    ArrayList alSerialNumbers = new ArrayList();
                    ImportResults importResults = new ImportResults();
                    importResults.ImportType = ImportResults.ImportResultsType.ImportResults2;

                    KeyManagement protectKey = new KeyManagement();

                    // The keys must belong to the same partner as the import. Other users take the
                    // session's key manager, and a super admin loads the keys of the partner
                    // selected above.
                    if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
                    {
                        protectKey = m_ospSession.KeyManager;
                    }
                    else // when it is a superuser, need to get the keys of the selected client
                    {
                        protectKey = (new InterfacePartnerSettings()).GetKeyProviderInfo(conn, partnerId);
                    }

                    InterfaceDevice deviceIface = new InterfaceDevice();

                    // Builds a default device from the partner's keys and the OTP length chosen in
                    // the drop-down, and hands it to ImportDevicesFromCsv below.
                    TableDevice newDevice = deviceIface.CreateDefaultDevice(conn, protectKey, partnerId, -1,
                        -1, 6, 7, fileSetType, (Int16)ddlOTP_LengthData.SelectedValue.ToInt16(),
                        null, null, null, null, null, -1, type);

                    // Imports the session rows using the column map. The token alias is trimmed,
                    // but the comments are passed exactly as typed.
                    InterfaceDevice.ImportDeviceStats deviceStats = deviceIface.ImportDevicesFromCsv(conn, m_ospSession.CurrentUser,
                        partnerId, _importList, _importListMap, importResults, false, newDevice,
                        false, tbxAddtionalComments.Text, tbxTokenAlias.Text.Trim());

                    // An unexpected exception keeps the user on this page and shows the
                    // interface's last error. Any other outcome stores the results and goes on to
                    // the next page.
                    if (deviceStats.UnexpectedException)
                    {
                        DisplayFormErrorMsg(deviceIface.GetLastError(), System.Drawing.Color.Red, null);
                    }
                    else
                    {
                        Session["device_import_stats"] = deviceStats;
                        Session["device_import_serial_number_list"] = alSerialNumbers;
                        Session["device_import_error_list"] = importResults;
                        // Passing false lets the request finish normally instead of aborting it at
                        // the redirect.
                        Response.Redirect("deviceimport4.aspx", false);
                    }
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red, null);
                }
            }
            catch (Exception exc)
            {
                DisplayFormErrorMsg(exc.Message, System.Drawing.Color.Red, null);
            }
            finally
            {
                // Runs on every path, including when Connect returned false or an exception was
                // caught.
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Clears the import data held in session so a later import starts without these rows, then
        /// returns to the device list.
        /// </summary>
        protected void btnAction_Close(Object sender, EventArgs e)
        {
            Session["device_import_data_map"] = null;
            Session["device_import_data"] = null;
            Session["device_import_line_size"] = null;
            Session["device_import_filename"] = null;
            Session["device_import_data_map"] = null;

            Response.Redirect("devices.aspx", false);
        }

        // internal use

        protected void SetControls(Connection conn)
        {
            // Only super admins get the partner list and its label.
            if (SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
            {
                SyleLioControlUtility.PopulatePartner(conn, ddlClientData, -1, false);
                lblClient.Text = GetSystemMessage("GEN_LabelPartner");
            }

            ddlOTP_LengthData.PopulateOtpLength("-1", OTPLengthOptionsEnum.OTP_LENGTH_OPTIONS_6);

            // The manufacturer list gets one fixed entry, which is selected at once.
            // btnAction_Click does not read this list.
            ddlManufacturerData.Items.Add(new ListItem("SyleLio", "SyleLio"));
            ddlManufacturerData.SelectedIndex = 0;
        }

        /// <summary>
        /// Opens a connection only to fill the controls. A failed connect or an exception is shown
        /// as a red form message, and the lists are then left unfilled.
        /// </summary>
        private void SetDataFields()
        {
            Connection conn = new Connection();

            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    SetControls(conn);
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red, null);
                }
            }
            catch (Exception exc)
            {
                DisplayFormErrorMsg(exc.Message, System.Drawing.Color.Red, null);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        private void SetPageTitle()
        {
            btnAction.Text = GetSystemMessage("GEN_ButtonImport");
            btnClose.Text = GetSystemMessage("GEN_ButtonClose");

            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleDeviceImport_aspx");
            lblPageHeader.Text = GetSystemMessage("frmTitleDeviceImportPart3_aspx");
        }
    } // class
} // namespace
