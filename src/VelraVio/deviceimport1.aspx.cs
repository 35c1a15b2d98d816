using SyleLioClassLib;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace VelraVio
{
    /// <summary>
    /// Class for handling the device import first page.
    /// </summary>
    public partial class DeviceImport1 : spCommonPage
    {
        #region PAGE EVENTS

        /// <summary>
        /// Handles the load event for the page.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            CheckSession(this.GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());   // check for valid session

            SetCurrentTab(
                NavigationTabs.m_DeviceTab,
                NavigationTabs.m_DeviceTabImport,
                null);

            SetPageTitle();

            // load the page if not in postback
            // this section only loads on startup
            if (!this.IsPostBack)
            {
                lblImportFile.Text = GetSystemMessage("frmTitleDeviceImportLabelImportFile");
                lblImportFileFormat.Text = GetSystemMessage("frmTitleDeviceImportLabelImportFileFormat");
                // The resource key spelling is used as it stands. It must match the message store
                // exactly.
                lblImportFileEncryption.Text = GetSystemMessage("frmTitlePartnerUserImportLabelImportFileEncrytion");
                
                this.ddlImportFormat.PopulateImportDeviceFormat("-1");
                this.ddlEncryption.PopulateImportDeviceEncryption("-1");

                // Clears every import key on first load so that a later step does not pick up data
                // from an earlier import.
                Session["device_import_data"] = null;
                Session["device_import_line_size"] = null;
                Session["device_import_filename"] = null;
                Session["device_import_type"] = null;
                Session["device_import_encryption"] = null;
                Session["device_import_error_list"] = null;
            }
            else
            {
                lblImportFile.ForeColor = Color.Black;
            }
        }
        #endregion

        #region CONTROL EVENTS

        /// <summary>
        /// Handles the click event for the btnAction button.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        protected void btnAction_Click(object sender, EventArgs e)
        {
            // validate the uploaded file against the selected import format
            if (FileUpload1.PostedFile == null ||
                FileUpload1.FileContent.Length == 0)
            {
                // Rejects a missing or zero-length upload before anything is written to session.
                lblImportFile.ForeColor = Color.Red;
                DisplayFormErrorMsg(
                    GetSystemMessage("frmTitleDeviceImportMsgNoFileSpecified_aspx"),
                    Color.Red);
                return;
            }
            if (ddlImportFormat.SelectedValue.Equals(((int)DeviceImportFileFormatEnum.CSV).ToString("D")) ||
                ddlImportFormat.SelectedValue.Equals(((int)DeviceImportFileFormatEnum.Matrix).ToString("D")))
            {
                // The name check is a substring match, so "a.csv.bak" passes. Only CSV and Matrix
                // take this check, and formats other than these and XML skip name checks.
                if (FileUpload1.FileName.IndexOf(".csv", StringComparison.OrdinalIgnoreCase) < 0 &&
                    FileUpload1.FileName.IndexOf(".txt", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    lblImportFile.ForeColor = Color.Red;
                    DisplayFormErrorMsg(
                        GetSystemMessage("frmTitleDeviceImportMsgBadCSV_aspx"),
                        Color.Red);
                    return;
                }
            }
            else if (ddlImportFormat.SelectedValue.Equals(((int)DeviceImportFileFormatEnum.XML).ToString("D")))
            {
                if (FileUpload1.FileName.IndexOf(".xml", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    lblImportFile.ForeColor = Color.Red;
                    DisplayFormErrorMsg(
                        GetSystemMessage("frmTitleDeviceImportMsgBadXML_aspx"),
                        Color.Red);
                    return;
                }
            }

            // Error list from an earlier run is not reset here, only on first load.
            Session["device_import_data"] = null;
            Session["device_import_line_size"] = 0;
            Session["device_import_filename"] = FileUpload1.FileName;
            Session["device_import_type"] = ddlImportFormat.SelectedValue;
            Session["device_import_encryption"] = ddlEncryption.SelectedValue;

            if (ddlImportFormat.SelectedValue.Equals(((int)DeviceImportFileFormatEnum.CSV).ToString("D")) || 
                ddlImportFormat.SelectedValue.Equals(((int)DeviceImportFileFormatEnum.Matrix).ToString("D")))
            {
                // -1 means no non-empty line yet. If the file has only blank lines it stays -1 and
                // is stored as such.
                int lineSize = -1;

                var arrayLines = new ArrayList();
                using (var sr = new StreamReader(FileUpload1.PostedFile.InputStream))
                {
                    String line;

                    // Read lines from the file until the end of 
                    // the file is reached.
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Lines are trimmed before the emptiness test, so whitespace-only lines
                        // are skipped and kept lines lose their outer spaces.
                        line = line.Trim();

                        // for comma-separated files we are automatically
                        // using my assumption that this is in fact a 
                        // delimited text file, so we add each *non-empty*
                        // line to an array to process afterwards and determine
                        // the smallest line size
                        if (!line.IsNullOrEmpty())
                        {
                            // Added before validation, but on a Matrix error the list is dropped,
                            // since it is only stored in session after the loop finishes.
                            arrayLines.Add(line);

                            // split the array on comma - this only works for
                            // CSV files at the moment
                            string[] split = line.Split(',');

                            if (ddlImportFormat.SelectedValue.Equals(((int)DeviceImportFileFormatEnum.Matrix).ToString("D")))
                            {
                                // Every Matrix line must split into exactly five comma fields, so
                                // the line size is always 5 for a valid file.
                                if (split.Length != (5))
                                {
                                    DisplayFormErrorMsg(
                                        GetSystemMessage("frmTitleDeviceImportMsgInvalidMatrixCSV_aspx"),
                                        Color.Red);
                                    // Resets the keys written above so the next step sees no
                                    // partial import. The error list key is left as it was.
                                    Session["device_import_data"] = null;
                                    Session["device_import_line_size"] = null;
                                    Session["device_import_filename"] = null;
                                    Session["device_import_type"] = null;
                                    Session["device_import_encryption"] = null;
                                    return;
                                }
                                // Keeps the smallest field count of any line. For lines of 4, 6
                                // and 3 fields the result is 3.
                                if (lineSize == -1)
                                    lineSize = split.Length;
                                else if (split.Length < lineSize)
                                    lineSize = split.Length;
                                
                            }
                            else
                            {
                                if (lineSize == -1)
                                    lineSize = split.Length;
                                else if (split.Length < lineSize)
                                    lineSize = split.Length;
                            }
                        }
                    }
                }

                Session["device_import_data"] = arrayLines;
                Session["device_import_line_size"] = lineSize;
                // The false argument lets the request finish instead of aborting the thread, so
                // session writes made above persist.
                Response.Redirect("deviceimport2.aspx", false);
            }
            else
            {
                // An XML upload (PSKC) has no columns to map: its text goes to deviceimport3.aspx,
                // which imports its key packages.
                using (var sr = new StreamReader(FileUpload1.PostedFile.InputStream))
                {
                    Session["device_import_data"] = new ArrayList { sr.ReadToEnd() };
                }
                Session["device_import_data_map"] = null;
                Response.Redirect("deviceimport3.aspx", false);
            }
        }

        /// <summary>
        /// Handles the close.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        protected void btnAction_Close(object sender, EventArgs e)
        {
            Response.Redirect("devices.aspx", false);
        }
        #endregion

        #region PRIVATE METHODS


        /// <summary>
        /// Sets the name of the page title.
        /// </summary>
        private void SetPageTitle()
        {
            btnAction.Text = GetSystemMessage("GEN_ButtonNext");
            btnClose.Text = GetSystemMessage("GEN_ButtonClose");
            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleImportDevice_aspx");
            lblPageHeader.Text = GetSystemMessage("frmTitleImportDevice_aspx");
        }
        #endregion
    }
}
