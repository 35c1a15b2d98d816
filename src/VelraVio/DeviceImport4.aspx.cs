/*
 * Shows the final results of the device import wizard. It reads the import data, the error table
 * and the counters that earlier wizard steps left in session state, then renders a summary and one
 * table row per entry in the error table. Page_Load sets two status messages from the success and
 * error counts and fills the summary labels. It then calls CreateHeader before CreateLabelLists,
 * so the header row is the first row added to the ErrorMap placeholder; AddHeaderRow and AddRow
 * build the rows those two methods supply. btnAction_Close removes the wizard's session entries
 * and returns to devices.aspx.
 */
using System;
using System.Collections;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Drawing;

using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Constants;
using SyleLioClassLib;

namespace VelraVio
{
    public class DeviceImport4 : spCommonPage
    {
        // this page does not display the data to be imported, it shows only the results.

        private ArrayList _importList;                 // this list contains the actual import data.
        /// <summary>
        /// Its first table holds one row per reported record, with Results, SerialNumber and
        /// Message columns that CreateLabelLists reads by name.
        /// </summary>
        private ImportResults _importListErrors;        // this member object is used only to hold the error records found in the import process.
        /// <summary>
        /// Page_Load replaces this with the object stored in session, so the instance created here
        /// only serves as the value before the page loads.
        /// </summary>
        private InterfaceDevice.ImportDeviceStats _importStats = new InterfaceDevice.ImportDeviceStats();

        protected HtmlForm form1;
        protected Label lblPageHeader;
        protected Label lblpdivImportSummary;
        protected Label lblStatus;
        protected Label lblStatusData;
        protected Label lblFileName;
        protected Label lblFileNameData;
        protected Label lblTotalRecords;
        protected Label lblTotalRecordsData;
        protected Label lblTotalDeviceRecords;
        protected Label lblTotalDeviceRecordsData;
        protected Label lblDeviceRecordsAdded;
        protected Label lblDeviceRecordsAddedData;
        protected Label lblDeviceRecordsWithErrors;
        protected Label lblDeviceRecordsWithErrorsData;
        protected Button btnClose;
        protected Label lblErorListHeader;
        /// <summary>
        /// Target of the result table: the header row and the data rows are appended to it in the
        /// order they are created.
        /// </summary>
        protected PlaceHolder ErrorMap;
        

        protected void Page_Load(object sender, EventArgs e)
        {
            // check the session
            CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());
            // set the current tab
            SetCurrentTab(NavigationTabs.m_DeviceTab, NavigationTabs.m_DeviceTabImport);
            // set the title page and all other text.
            SetPageTitle();
            // extract the necessary objects from the session variables
            _importListErrors = (ImportResults)Session["device_import_error_list"];
            // The page expects the earlier wizard steps to have stored these three session entries
            // before it is requested.
            _importList = (ArrayList)Session["device_import_data"];
            _importStats = (InterfaceDevice.ImportDeviceStats)Session["device_import_stats"];
            // Read from the same session key as _importStats; only its DeviceAddSuccessCount is
            // used, in the commit-with-errors branch below.
            InterfaceDevice.ImportDeviceStats stats2 = (InterfaceDevice.ImportDeviceStats)Session["device_import_stats"];

            string statusMsg;
            // The form message has three outcomes: some records added with some errors (yellow),
            // records added with no errors (green), and none added (red). For example, 5 added and
            // 2 errors put 5 into %1 and 2 into %2 of the yellow text. Zero added always takes the
            // red branch, even when the error count is also zero.
            if (_importStats.DeviceAddSuccessCount > 0)
            {
                if (_importStats.DeviceAddErrorCount > 0)
                {
                    statusMsg = GetSystemMessage("frmTitleDeviceImportPart4_aspxMsgSuccessWithErrors").Replace("%1", _importStats.DeviceAddSuccessCount.ToString()).Replace("%2", _importStats.DeviceAddErrorCount.ToString());
                    DisplayFormErrorMsg(statusMsg, System.Drawing.Color.Yellow);
                }
                else
                {
                    statusMsg = GetSystemMessage("frmTitleDeviceImportPart4_aspxMsgSuccess").Replace("%1", _importStats.DeviceAddSuccessCount.ToString());
                    DisplayFormErrorMsg(statusMsg, System.Drawing.Color.Green);
                }
            }
            else
            {
                statusMsg = GetSystemMessage("frmTitleDeviceImportPart4_aspxMsgErrors").Replace("%1", _importStats.DeviceAddErrorCount.ToString());
                DisplayFormErrorMsg(statusMsg, System.Drawing.Color.Red);
            }

            lblStatus.Text = GetSystemMessage("frmTitleDeviceImportPart4_aspxLabelStatus");
            lblFileName.Text = GetSystemMessage("frmTitleDeviceImportPart4_aspxLabelFileName");
            lblTotalRecords.Text = GetSystemMessage("frmTitleDeviceImportPart4_aspxLabelTotalRecords");
            lblDeviceRecordsAdded.Text = GetSystemMessage("frmTitleDeviceImportPart4_aspxLabelDeviceRecordsAdded");
            lblDeviceRecordsWithErrors.Text = GetSystemMessage("frmTitleDeviceImportPart4_aspxLabelDeviceRecordsWithErrors");
            lblTotalDeviceRecords.Text = GetSystemMessage("frmTitleDeviceImportPart4_aspxLabelDeviceTotalRecords");
            lblpdivImportSummary.Text = GetSystemMessage("frmTitleDevicveImportPart4_aspxLabelDivImportSummary");

            // load summary data from the session objects.
            lblFileNameData.Text = Server.HtmlEncode((string)Session["device_import_filename"]);
            // The total-records and total-device-records values both come from the number of
            // entries in the import list, so they always show the same number.
            lblTotalRecordsData.Text = _importList.Count.ToString();
            lblDeviceRecordsAddedData.Text = _importStats.DeviceAddSuccessCount.ToString();
            lblDeviceRecordsWithErrorsData.Text = _importStats.DeviceAddErrorCount.ToString();
            lblTotalDeviceRecordsData.Text = _importList.Count.ToString();


            // The status field depends on whether the import was set to commit records despite
            // errors. With that option and no errors, a positive added count shows the all-added
            // text and a zero count shows the no-records text, both in green. With errors, 8 added
            // out of 10 entries gives %1 = 8 and %2 = 10 in yellow.
            if (_importStats.OptionCommitWithErrors == true)
            {
              if (_importStats.DeviceAddErrorCount == 0)
                {
                  if ( stats2.DeviceAddSuccessCount > 0 )
                    {
                      lblStatusData.Text = GetSystemMessage("frmTitleDeviceImportPart4_aspxMsgAllRecordsAdded").Replace("%1", lblDeviceRecordsAddedData.Text);
                      lblStatusData.ForeColor = Color.Green;
                    }
                  else
                    {
                      lblStatusData.Text = GetSystemMessage("frmTitleDeviceImportPart4_aspxMsgNoRecordsAdded");
                      lblStatusData.ForeColor = Color.Green;
                    }
                }
              else
                {
                 // The numbers are taken from the label texts filled above, so those labels must
                 // be set before this point.
                 statusMsg = GetSystemMessage("frmTitleDeviceImportPart4_aspxMsgRecordsAdded").Replace("%1", lblDeviceRecordsAddedData.Text).Replace("%2", lblTotalRecordsData.Text);
                 lblStatusData.Text = statusMsg;
                 lblStatusData.ForeColor = Color.Yellow;
                }
            }
            else
            {
                // Without the option, any error gives a red message with no count substituted, and
                // no errors gives the all-added text with the added count.
                if (_importStats.DeviceAddErrorCount == 0)
                {
                    lblStatusData.Text = GetSystemMessage("frmTitleDeviceImportPart4_aspxMsgAllRecordsAdded").Replace("%1", lblDeviceRecordsAddedData.Text);
                    lblStatusData.ForeColor = Color.Green;
                }
                else
                {
                    lblStatusData.Text = GetSystemMessage("frmTitleDeviceImportPart4_aspxLabelMsgRecordsAdded");
                    lblStatusData.ForeColor = Color.Red;
                }
            }

            // The header must come before the data rows because both methods append to ErrorMap in
            // call order.
            CreateHeader();
            CreateLabelLists();


        }
        /// <summary>
        /// Clears all seven session entries of the import wizard so that a later import starts
        /// without this run's data, then redirects. Passing false to Redirect lets the request
        /// finish normally instead of ending the response at once.
        /// </summary>
        protected void btnAction_Close(object sender, EventArgs e)
        {
            // clear the session memebers used by this import wizard...
            Session["device_import_data"] = null;
            Session["device_import_line_size"] = null;
            Session["device_import_filename"] = null;
            Session["device_import_data_map"] = null;
            Session["device_import_stats"] = null;
            Session["device_import_serial_number_list"] = null;
            Session["device_import_error_list"] = null;

            // navigate back to the device list
            Response.Redirect("devices.aspx", false);
        }        
        protected void btnImportLog_Click( object sender, EventArgs e )
        {
        }
        #region Local Functions
        // adds a row of header column labels to the Information Details form!

        private void AddHeaderRow(short rowId, string[] fields)
        {
            // Builds one cell per entry of fields, with IDs such as HeaderColumn0-3 for rowId 0
            // and the fourth field. Each header text is HTML-encoded before it is shown.
            TableRow tr = new TableRow { CssClass = "labeltextimporttabheadercell" };
            for (int f = 0; f < fields.Length; f++)
            {
                TableCell tc = new TableCell();
                Label lbl = new Label { ID = string.Format("HeaderColumn{0}-{1}", rowId, f), Text = Server.HtmlEncode(fields[f]) };
                tc.CssClass = "labeltextimporttabheadercell";
                tc.Controls.Add(lbl);
                tr.Controls.Add(tc);
            }
            ErrorMap.Controls.Add(tr);
        }
        // adds a row of objects to the Information Details form!
        private void AddRow(string css, Label lblColumn0Data, Label lblColumn1Data, Label lblColumn2Data, Label lblColumn3Data)
        {
            // Places the four labels into four cells in the order given, so the caller decides the
            // column order; each label becomes a child control of the new row.
            TableRow tr = new TableRow { CssClass = css };
            TableCell tc = new TableCell();
            tc.Controls.Add(lblColumn0Data);
            tr.Controls.Add(tc);

            tc = new TableCell();
            tc.Controls.Add(lblColumn1Data);
            tr.Controls.Add(tc);

            tc = new TableCell();
            tc.Controls.Add(lblColumn2Data);
            tr.Controls.Add(tc);

            tc = new TableCell();
            tc.Controls.Add(lblColumn3Data);
            tr.Controls.Add(tc);

            ErrorMap.Controls.Add(tr);
        }
        // creates the Information Details headers.
        private void CreateHeader()
        {
            // The four captions match the four cells AddRow writes for each record: record number,
            // result, serial number and additional information.
            string[] label = new string[4];

            label[0] = GetSystemMessage("GEN_LabelImportRecordNumber");
            label[1] = GetSystemMessage("GEN_LabelImportDeviceResult");
            label[2] = GetSystemMessage("GEN_LabelImportDeviceSerialNumber");
            label[3] = GetSystemMessage("GEN_LabelImportDeviceAdditionalInfo");

            this.AddHeaderRow(0, label);
        }
        // create the Information Details for each row of the import results.
        
       private void CreateLabelLists()
        {
          // Adds one table row per row of the first result table, and an empty table leaves only
          // the header. Even indexes get the even style and odd indexes the odd style, so rows 0,
          // 1 and 2 show even, odd and even.
          for (short i = 0; i < _importListErrors.Tables[0].Rows.Count; i++)
            {
                string css = "labeltextimportcelleven";

                if ((i % 2) != 0)
                    css = "labeltextimportcellodd";

              // The record number shown is one-based, so the row at index 0 shows 1. IDs such as
              // lbl0Col4 embed the index, which keeps every control ID unique.
              Label lblColumn4Data = new Label { ID = string.Format("lbl{0}Col4", i), Text = (i + 1).ToString(), EnableTheming = false };
              // The "&nbsp" placeholder is raw markup that keeps an empty cell visible. Only data
              // taken from the result table is HTML-encoded.
              Label lblColumn0Data = new Label { ID = string.Format("lbl{0}Col0", i), Text = "&nbsp" };
              // A database null converts to an empty string, so null cells and empty cells both
              // keep the placeholder.
              if (_importListErrors.Tables[0].Rows[i]["Results"].ToString().IsNullOrEmpty() == false)
                {
                  lblColumn0Data.Text = Server.HtmlEncode(_importListErrors.Tables[0].Rows[i]["Results"].ToString());
                }
                lblColumn0Data.EnableTheming = false;

              Label lblColumn1Data = new Label { ID = string.Format("lbl{0}Col1", i), Text = "&nbsp" };
              if (_importListErrors.Tables[0].Rows[i]["SerialNumber"].ToString().IsNullOrEmpty() == false)
                {
                   lblColumn1Data.Text = Server.HtmlEncode(_importListErrors.Tables[0].Rows[i]["SerialNumber"].ToString());
                }
                lblColumn1Data.EnableTheming = false;

              Label lblColumn2Data = new Label { ID = string.Format("lbl{0}Col2", i), EnableTheming = false, Text = "&nbsp" };
              if (_importListErrors.Tables[0].Rows[i]["Message"].ToString().IsNullOrEmpty() == false)
                {
                  lblColumn2Data.Text = Server.HtmlEncode(_importListErrors.Tables[0].Rows[i]["Message"].ToString());
                }

              // The labels are passed as record number, Results, SerialNumber and Message to line
              // up with the header captions from CreateHeader.
              AddRow(css, lblColumn4Data, lblColumn0Data, lblColumn1Data, lblColumn2Data);
            }
        }

        private void SetPageTitle()
        {
            btnClose.Text = GetSystemMessage("GEN_ButtonClose");

            // The browser title joins the shared prefix and the import page title with " :: ".
            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleDeviceImport_aspx");
            lblPageHeader.Text = GetSystemMessage("frmTitleDeviceImportPart4_aspx");
            lblErorListHeader.Text = GetSystemMessage("frmTitleDeviceImportPart4_aspxLabelImportErrorLog");
        }
        #endregion

    }
}
