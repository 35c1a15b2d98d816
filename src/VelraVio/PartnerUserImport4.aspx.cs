/*
 * Shows the final step of a partner-user import: a summary of counts, times and file name, plus a
 * table with one row per record in the import result set. Page_Load reads the imported DataSet,
 * the per-record results and the import statistics from session state, which earlier steps must
 * have filled in. It fills the static labels, picks a green or yellow status message from the
 * error count, and then builds the results table through CreateHeader, CreateLabelLists and the
 * AddHeaderRow/AddRow helpers. Closing the page clears the import session keys and returns to the
 * partner user list.
 */
using System;
using System.Data;
using SyleLioClassLib.Database;
using SyleLioClassLib;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Extensions;
using System.Drawing;

namespace VelraVio
{
    public partial class PartnerUserImport4 : spCommonPage
    {
        /// <summary>
        /// Raw imported rows; only the row count of its first table is used, as the total record
        /// figure.
        /// </summary>
        private DataSet _importList = null;
        /// <summary>
        /// Per-record outcome table read by CreateLabelLists; each row supplies the Results,
        /// PartnerUser, SerialNumber, Message and NotificationMessage columns.
        /// </summary>
        private ImportResults _importListErrors = null;
        /// <summary>
        /// The new instance is replaced in Page_Load by the session copy, so the counts shown
        /// always come from the session.
        /// </summary>
        private SyleLioClassLib.Database.InterfaceDevice.ImportDeviceStats _importStats = new SyleLioClassLib.Database.InterfaceDevice.ImportDeviceStats();
        protected void Page_Load(object sender, EventArgs e)
        {
            // The role check runs before any session data is read, so a user outside the admin
            // roles never reaches the import details.
            CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());
            SetCurrentTab(NavigationTabs.m_PartnerUserTab, null, null);
            SetPageTitle();
            // The import_data, import_error_list and import_stats session keys must hold values
            // here; if any is null, the member accesses below throw a NullReferenceException.
            _importList = (DataSet)Session["import_data"];
            _importListErrors = (ImportResults)Session["import_error_list"];
            _importStats = (SyleLioClassLib.Database.InterfaceDevice.ImportDeviceStats)Session["import_stats"];
            lblEmailErrorCount.Text = GetSystemMessage("frmTitlePartnerUserImportPart4_aspxLabelEmailErrorCount");
            lblEmailMissingCount.Text = GetSystemMessage("frmTitlePartnerUserImportPart4_aspxLabelEmailMissingCount");
            lblFileName.Text = GetSystemMessage("frmTitlePartnerUserImportPart4_aspxLabelFileName");
            lbllEmailSuccessCount.Text = GetSystemMessage("frmTitlePartnerUserImportPart4_aspxLabelEmailSuccessCount");
            lblTotalRecords.Text = GetSystemMessage("frmTitlePartnerUserImportPart4_aspxLabelTotalRecords");
            lblUserRecordsAdded.Text = GetSystemMessage("frmTitlePartnerUserImportPart4_aspxLabelRecordsAdded");
            lblUserRecordsWithErrors.Text = GetSystemMessage("frmTitlePartnerUserImportPart4_aspxLabelRecordsWithErrors");
            lblUserRecordsUpdated.Text = GetSystemMessage("frmTitlePartnerUserImportPart4_aspxLabelRecordsUpdated");
            lblErorListHeader.Text = GetSystemMessage("frmTitlePartnerUserImportPart4_aspxLabelImportErrorLog");
            // The file name came from the upload, so it is HTML-encoded before it goes into the
            // label.
            lblFileNameData.Text = Server.HtmlEncode((string)Session["import_filename"]);
            lblStartTime.Text = GetSystemMessage("frmTitlePartnerUserImportPart4_aspxLabelStartTime");
            lblEndTime.Text = GetSystemMessage("frmTitlePartnerUserImportPart4_aspxLabelEndTimeTime");
            lblStartTimeData.Text = (string)Session["import_start_time"];
            lblEndTimeData.Text = (string)Session["import_end_time"];
            lblTotalRecordsData.Text = _importList.Tables[0].Rows.Count.ToString();
            lblUserRecordsAddedData.Text = _importStats.UserAddSuccessCount.ToString();
            lblUserRecordsWithErrorsData.Text = _importStats.UserAddErrorCount.ToString();
            lblUserRecordsUpdatedData.Text = _importStats.UserAddDuplicateCount.ToString();
            // Updated duplicates count as imported users alongside new ones: for example 8 added
            // plus 2 updated gives 10, which fills %1 in the partial-success message.
            int totalImportedUsers = _importStats.UserAddSuccessCount + _importStats.UserAddDuplicateCount;
            lblEmailErrorCountData.Text = _importStats.EmailErrorCount.ToString();
            lblEmailMissingCountData.Text = _importStats.EmailMissingCount.ToString();
            lbllEmailSuccessCountData.Text = _importStats.EmailSuccessCount.ToString();
            lblpdivImportSummary.Text = GetSystemMessage("frmTitlePartnerUserImportPart4_aspxLabelDivImportSummary");
            if (_importStats.OptionSendEmail)
            {
                lblEmailErrorCountData.Enabled = false;
                lblEmailMissingCountData.Enabled = false;
                lbllEmailSuccessCountData.Enabled = false;
                lblEmailErrorCount.Enabled = false;
                lblEmailMissingCount.Enabled = false;
                lbllEmailSuccessCount.Enabled = false;
            }
            // Both branches pick green when there are no errors and yellow otherwise; they differ
            // only in the message key used for the partial case.
            if(_importStats.OptionCommitWithErrors)
            {
                if (_importStats.UserAddErrorCount == 0)
                {
                    // The %1 placeholder gets the added count from the label text, so it matches
                    // what the summary shows.
                    String message = GetSystemMessage("frmTitlePartnerUserImportPart4_aspxMsgAllRecordsAdded").Replace("%1", lblUserRecordsAddedData.Text);
                    DisplayFormErrorMsg(message, Color.Green);
                }
                else
                {
                    // %1 becomes the added-plus-updated total and %2 the total record count, for
                    // example 10 and 12 when two records failed.
                    String message = GetSystemMessage("frmTitlePartnerUserImportPart4_aspxMsgRecordsAdded").Replace("%1", totalImportedUsers.ToString()).Replace("%2", lblTotalRecordsData.Text);
                    DisplayFormErrorMsg(message, Color.Yellow);
                }
            }
            else
            {
                if (_importStats.UserAddErrorCount == 0)
                {
                    String message = GetSystemMessage("frmTitlePartnerUserImportPart4_aspxMsgAllRecordsAdded").Replace("%1", lblUserRecordsAddedData.Text);
                    DisplayFormErrorMsg(message, Color.Green);
                }
                else
                {
                    String message = GetSystemMessage("frmTitlePartnerUserImportPart4_aspxLabelMsgRecordsAdded").Replace("%1", totalImportedUsers.ToString()).Replace("%2", lblTotalRecordsData.Text);
                    DisplayFormErrorMsg(message, Color.Yellow);
                }
            }
            // Dynamic table rows are not kept between requests, so the table is rebuilt on every
            // load, postbacks included.
            CreateHeader();
            CreateLabelLists();
        }
        protected void btnAction_Close(object sender, EventArgs e)
        {
            // Clears the session keys that hold the import state, so a later import starts without
            // stale data.
            Session["import_data"] = null;
            Session["import_filename"] = null;
            Session["import_data_map"] = null;
            Session["import_stats"] = null;
            Session["import_error_list"] = null;
            Session["import_partnerid"] = null;
            // Passing false as endResponse lets the request finish normally instead of ending it
            // at once with a thread abort.
            Response.Redirect("partnerusers.aspx", false);
        }
        protected void btnImportLog_Click(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Builds one header row into ErrorMap; the rowId and column index make each label ID
        /// unique, e.g. HeaderColumn0-3 for the fourth column.
        /// </summary>
        private void AddHeaderRow(Int16 rowId, String[] fields)
        {
            System.Web.UI.WebControls.TableRow row = new System.Web.UI.WebControls.TableRow { CssClass = "labeltextimporttabheadercell" };
            for (Int32 loop = 0; loop < fields.Length; loop++)
            {
                var cell = new System.Web.UI.WebControls.TableCell();
                // Header text comes from system messages and is HTML-encoded before display.
                System.Web.UI.WebControls.Label lblData = new System.Web.UI.WebControls.Label { ID = string.Format("HeaderColumn{0}-{1}", rowId, loop), Text = Server.HtmlEncode(fields[loop]), EnableTheming = false };
                cell.Controls.Add(lblData);
                row.Controls.Add(cell);
            }
            ErrorMap.Controls.Add(row);
        }
        /// <summary>
        /// Places the six labels into cells in the order given and appends the row to ErrorMap, so
        /// the caller's argument order sets the column order.
        /// </summary>
        private void AddRow(String css, System.Web.UI.WebControls.Label lblColumn0Data, System.Web.UI.WebControls.Label lblColumn1Data, System.Web.UI.WebControls.Label lblColumn2Data, System.Web.UI.WebControls.Label lblColumn3Data, System.Web.UI.WebControls.Label lblColumn4Data, System.Web.UI.WebControls.Label lblColumn5Data)
        {
            System.Web.UI.WebControls.TableRow row = new System.Web.UI.WebControls.TableRow { CssClass = css };
            System.Web.UI.WebControls.TableCell cell = new System.Web.UI.WebControls.TableCell();
            cell.Controls.Add(lblColumn0Data);
            row.Controls.Add(cell);
            cell = new System.Web.UI.WebControls.TableCell();
            cell.Controls.Add(lblColumn1Data);
            row.Controls.Add(cell);
            cell = new System.Web.UI.WebControls.TableCell();
            cell.Controls.Add(lblColumn2Data);
            row.Controls.Add(cell);
            cell = new System.Web.UI.WebControls.TableCell();
            cell.Controls.Add(lblColumn3Data);
            row.Controls.Add(cell);
            cell = new System.Web.UI.WebControls.TableCell();
            cell.Controls.Add(lblColumn4Data);
            row.Controls.Add(cell);
            cell = new System.Web.UI.WebControls.TableCell();
            cell.Controls.Add(lblColumn5Data);
            row.Controls.Add(cell);
            ErrorMap.Controls.Add(row);
        }
        private void CreateHeader()
        {
                // Six entries, one for each label that CreateLabelLists passes to AddRow, in the
                // same column order.
                String[] strHeaderArray = new String[6];
                strHeaderArray[0] = GetSystemMessage("GEN_LabelImportRecordNumber");
                strHeaderArray[1] = GetSystemMessage("GEN_LabelImportPartnerUserResult");
                
                strHeaderArray[2] = GetSystemMessage("GEN_LabelImportPartnerUserName");
                strHeaderArray[3] = GetSystemMessage("GEN_LabelImportPartnerUserDeviceSerialNumber");
                
                strHeaderArray[4] = GetSystemMessage("GEN_LabelImportPartnerUserAdditionalInfo");
                strHeaderArray[5] = GetSystemMessage("GEN_LabelImportPartnerUserNotificationStatus");

                AddHeaderRow(0, strHeaderArray);
        }
        private void CreateLabelLists()
        {
            // Gives one table row for each result row; with an empty result table, only the header
            // is shown.
            for (Int16 loop = 0; loop < _importListErrors.Tables[0].Rows.Count; loop++)
            {
                String strClass;
                // Even and odd rows get different CSS classes, so row 0 is even, row 1 odd, and so
                // on.
                strClass = "labeltextimportcelleven";
                if (loop % 2 != 0)
                {
                    strClass = "labeltextimportcellodd";
                }

                // The first column shows a 1-based record number, so result row 0 is shown as
                // record 1.
                System.Web.UI.WebControls.Label lblData3 = new System.Web.UI.WebControls.Label { ID = string.Format("lbl{0}Col3", loop), Text = (loop + 1).ToString(), EnableTheming = false };

                // The "&nbsp;" default keeps a cell from collapsing when the column is empty;
                // Label text is not encoded, so it renders as a non-breaking space.
                System.Web.UI.WebControls.Label lblData0 = new System.Web.UI.WebControls.Label { ID = string.Format("lbl{0}Col0", loop), Text = "&nbsp;" };
                // Only non-empty values replace the placeholder, and they are HTML-encoded because
                // they come from the imported data.
                if (!(_importListErrors.Tables[0].Rows[loop]["Results"].ToString().IsNullOrEmpty()))
                {
                    lblData0.Text = Server.HtmlEncode(_importListErrors.Tables[0].Rows[loop]["Results"].ToString());
                }
                lblData0.EnableTheming = false;

                System.Web.UI.WebControls.Label lblData4 = new System.Web.UI.WebControls.Label { ID = string.Format("lbl{0}Col4", loop), Text = "&nbsp;" };
                if (!(_importListErrors.Tables[0].Rows[loop]["PartnerUser"].ToString().IsNullOrEmpty()))
                {
                    lblData4.Text = Server.HtmlEncode(_importListErrors.Tables[0].Rows[loop]["PartnerUser"].ToString());
                }
                lblData4.EnableTheming = false;

                System.Web.UI.WebControls.Label lblData1 = new System.Web.UI.WebControls.Label { ID = string.Format("lbl{0}Col1", loop), Text = "&nbsp;" };
                if (!(_importListErrors.Tables[0].Rows[loop]["SerialNumber"].ToString().IsNullOrEmpty()))
                {
                    lblData1.Text = Server.HtmlEncode(_importListErrors.Tables[0].Rows[loop]["SerialNumber"].ToString());
                }
                lblData1.EnableTheming = false;

                System.Web.UI.WebControls.Label lblData2 = new System.Web.UI.WebControls.Label { ID = string.Format("lbl{0}Col2", loop), Text = "&nbsp;" };
                if (!(_importListErrors.Tables[0].Rows[loop]["Message"].ToString().IsNullOrEmpty()))
                {
                    lblData2.Text = Server.HtmlEncode(_importListErrors.Tables[0].Rows[loop]["Message"].ToString());
                }
                lblData2.EnableTheming = false;

                System.Web.UI.WebControls.Label lblData5 = new System.Web.UI.WebControls.Label { ID = string.Format("lbl{0}Col5", loop), Text = "&nbsp;" };
                if (!(_importListErrors.Tables[0].Rows[loop]["NotificationMessage"].ToString().IsNullOrEmpty()))
                {
                    lblData5.Text = Server.HtmlEncode(_importListErrors.Tables[0].Rows[loop]["NotificationMessage"].ToString());
                }
                lblData5.EnableTheming = false;

                // Label names do not match columns: the order passed here is record number,
                // result, user, serial number, message and notification, matching the header built
                // in CreateHeader.
                AddRow(strClass, lblData3, lblData0, lblData4, lblData1, lblData2, lblData5);
            }
        }
        private void SetPageTitle()
        {
            btnClose.Text = GetSystemMessage("GEN_ButtonClose");
            // The browser title joins the common prefix and the import page name with " :: ",
            // while the on-page header uses the step-4 message.
            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitlePartnerUserImport_aspx");
            lblPageHeader.Text = GetSystemMessage("frmTitlePartnerUserImportPart4_aspx");
        }
    }
}
