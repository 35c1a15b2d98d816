/*
 * Second step of the device import: it takes the uploaded lines and the per-line field count from
 * session, shows up to ten sample lines, and builds one label and one drop-down per field so the
 * user can map each position to a device attribute. Page_Load rebuilds these controls on every
 * request so that posted selections are restored. btnAction_Click checks the mapping for repeated
 * columns and for the secret-key rule. If the mapping passes, it saves the mapping and the
 * header-record flag in session and redirects to a third page chosen by file format. Closing the
 * page clears the import session keys.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Web.UI.WebControls;
using System.Text;
using SyleLioClassLib;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;

namespace VelraVio
{
    public partial class DeviceImport2 : spCommonPage
    {
        /// <summary>
        /// File format of the upload, worked out in Page_Load from the session type string; it
        /// decides which drop-down lists are built and which third-step page receives the mapping.
        /// </summary>
        private DeviceImportFileFormatEnum _deviceImportFileFormat;

        private DropDownList[] _dropDownLists;
        /// <summary>
        /// Uploaded lines, each held as one comma-separated string; only the first ten are shown as
        /// samples.
        /// </summary>
        private ArrayList _importList;
        /// <summary>
        /// For each field position, the selected DeviceImportColumnsEnum value, or -1 where the
        /// position is unmapped or was rejected as a duplicate.
        /// </summary>
        private ArrayList _importListMap;
        private Label[] _labels;
        /// <summary>
        /// Number of fields per line as counted by the previous step; it sizes every per-field
        /// array and sets the number of mapping rows.
        /// </summary>
        private int _lineParms;

        protected void Page_Load(object sender, EventArgs e)
        {
            CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());
            SetCurrentTab(NavigationTabs.m_PartnerUserTab, null, null);
            SetPageTitle();

            if (!IsPostBack)
            {
                lblpdivImportSampleData.Text = GetSystemMessage("frmTitleImportDevice2_aspxLabelDivSampleData");
                lblpdivImportMapFields.Text = GetSystemMessage("frmTitleImportDevice2_aspxLabelDivMapFields");
                lblFileHasHeaderRecord.Text = GetSystemMessage("frmTitleImportDevice2_aspxLabelFileHasHeaderRecord");
            }

            // Both values are put in session by the previous import step; unboxing a missing line
            // size to int throws, so the page depends on that step having run.
            _importList = (ArrayList)Session["device_import_data"];
            _lineParms = (int)Session["device_import_line_size"];

            // Session holds the format as a decimal string, so it is compared with each enum
            // member's numeric "D" form; any other value leaves _deviceImportFileFormat at its
            // default.
            if (Session["device_import_type"].ToString().Equals(DeviceImportFileFormatEnum.Matrix.ToString("D")))
            {
                _deviceImportFileFormat = DeviceImportFileFormatEnum.Matrix;
            }
            else if(Session["device_import_type"].ToString().Equals(DeviceImportFileFormatEnum.Xml.ToString("D")))
            {
                _deviceImportFileFormat = DeviceImportFileFormatEnum.Xml;
            }

            if (!IsPostBack)
            {
                // Only ten sample lines are displayed, so a second message text is used once there
                // are more than ten; with 25 lines of 4 fields, %1 becomes 25 and %2 becomes 4 in
                // that second text.
                var info = GetSystemMessage(_importList.Count <= 10 ? "frmTitleImportDevice2_aspxMsgImportInfo" : "frmTitleImportDevice2_aspxMsgImportInfo2");

                info = info.Replace("%1", _importList.Count.ToString()).Replace("%2", _lineParms.ToString());

                DisplayFormErrorMsg(info, Color.White);
            }

            // The dynamic controls are rebuilt on every request, postbacks included, with the same
            // IDs, so ASP.NET can restore each drop-down's posted selection before btnAction_Click
            // reads it.
            _dropDownLists = new DropDownList[_lineParms];
            _labels = new Label[_lineParms];

            CreateHeader(_lineParms);
            CreateDropDownLists(_lineParms);
            CreateLabelLists(_lineParms);
            for (short row = 0; row < _lineParms; row++)
            {
                AddRow(row);
            }
        }

        protected void btnAction_Click(object sender, EventArgs e)
        {
            var sb = new StringBuilder();
            // The map is rebuilt from scratch on each click, starting with -1 (unmapped) at every
            // position.
            _importListMap = new ArrayList();

            for (int i = 0; i < _lineParms; i++)
            {
                _importListMap.Add(-1);
            }

            // serial counts positions rejected as duplicates; any count above zero blocks the move
            // to the next step.
            short serial = 0;
            // Matrix files start with this flag already set, so they pass the missing-key check
            // without any key column being mapped.
            bool isSecretKeyRequired = ((_deviceImportFileFormat == DeviceImportFileFormatEnum.Matrix) ? true : false);
            Boolean isSecretKeyDuplicate = false;

            for (int i = 0; i < _lineParms; i++)
            {
                if (_dropDownLists[i].SelectedValue == "-1") // This row wasn't selected for mapping
                {
                    continue;
                }

                var isDupColumn = false;
                // A position is a duplicate when an earlier position already holds the same value;
                // rejected positions keep -1, so they never match later ones. Selections 3, 3, 3
                // give map 3, -1, -1 and serial 2, and the second and third labels turn red.
                for (int j = 0; j < i; j++)
                {
                    if ((int)_importListMap[j] != -1 &&
                        (int)_importListMap[j] == (_dropDownLists[i].SelectedValue).ToInt32())
                    {
                        isDupColumn = true;
                        serial++;
                        break;
                    }
                }

                if (isDupColumn) // This is a dupe
                {
                    _labels[i].ForeColor = Color.Red;
                    continue;
                }

                // believe it or not, the value of each item is a hard-coded number from the corresponding enum =(                
                _importListMap[i] = (_dropDownLists[i].SelectedValue).ToInt32(); //record that the current column (_items index) was selected and is mapped to the ddl value

                // The plain and the Base32 secret key count toward the same requirement, so
                // mapping one of each is reported as a duplicated key.
                if ((_dropDownLists[i].SelectedValue).ToInt32() == (int)DeviceImportColumnsEnum.SecretKey ||
                    (_dropDownLists[i].SelectedValue).ToInt32() == (int)DeviceImportColumnsEnum.SecretKeyBase32)
                {
                    if (isSecretKeyRequired) // The secret key is already mapped
                    {
                        isSecretKeyDuplicate = true;
                        sb.Append(GetSystemMessage("frmTitleDeviceImportPart2_aspxMsgSecretKeyDuplicated") + " ");
                    }
                    else
                    {
                        isSecretKeyRequired = true;
                    }
                }
            }

            if (!isSecretKeyRequired)
            {
                sb.Append(GetSystemMessage("frmTitleDeviceImportPart2_aspxMsgSecretKeyMissing") + " ");
            }

            // Duplicate columns take precedence: their message is appended after any secret-key
            // messages, and everything is shown together without saving the map.
            if (serial > 0)
            {
                sb.Append(GetSystemMessage("frmTitleDeviceImportPart2_aspxMsgDupColumn"));
                DisplayFormErrorMsg(sb.ToString(), Color.Red);
            }
            else if (serial == 0 && isSecretKeyRequired && !isSecretKeyDuplicate)
            {
                // The third step reads these values; the header flag tells it whether the first
                // line is a header rather than data.
                Session["device_import_data_map"] = _importListMap;
                Session["device_import_data_ignore_first_record"] = chkFileHasHeaderRecord.Checked;

                // Passing false lets the current request finish instead of aborting it.
                Response.Redirect(_deviceImportFileFormat == DeviceImportFileFormatEnum.Matrix ? "deviceimport3Matrix.aspx" : "deviceimport3.aspx", false);
            }
            else
            {
                DisplayFormErrorMsg(sb.ToString(), Color.Red);
            }
        }

        protected void btnAction_Close(object sender, EventArgs e)
        {
            // Clears the import data held in session so that a later import does not pick up these
            // lines.
            Session["device_import_data"] = null;
            Session["device_import_line_size"] = null;
            Session["device_import_filename"] = null;

            Response.Redirect("devices.aspx", false);
        }

        /// <summary>
        /// Adds one row of the sample table; rowId 0 is the caption row, and every cell is
        /// HTML-encoded before display.
        /// </summary>
        private void AddHeaderRow(short rowId, string[] fields)
        {
            var tr = new TableRow();

            // Row 0 gets the header style, and the other rows alternate by parity, so rows 1, 2
            // and 3 get the even, odd and even class names.
            tr.CssClass = (rowId == 0) ? "labeltextimporttabheadercell" : (rowId % 2 == 0) ? "labeltextimportcellodd" : "labeltextimportcelleven";

            for (int i = 0; i < fields.Length; i++)
            {
                var td = new TableCell();
                var lbl = new Label()
                {
                    ID = string.Format("HeaderColumn{0}-{1}", rowId, i),
                    EnableTheming = false,
                    Text = Server.HtmlEncode(fields[i])
                };

                // Long values are cut for display, and the cut is written back into the fields
                // array: a 70-character field shows its first 64 characters followed by six dots.
                if (fields[i].Length > 64)
                {
                    fields[i] = fields[i].Substring(0, 64);
                    fields[i] += "......";
                }

                lbl.Text = Server.HtmlEncode(fields[i]);
                td.Controls.Add(lbl);
                tr.Controls.Add(td);
            }

            dynamicformheader.Controls.Add(tr);
        }

        /// <summary>
        /// Puts the label and the drop-down with the same index in one table row; both must already
        /// exist from CreateLabelLists and CreateDropDownLists.
        /// </summary>
        private void AddRow(short rowId)
        {
            var tr = new TableRow();

            //Do the label first
            var td = new TableCell();

            //assign the label control in the lbl table cell
            td.Controls.Add(_labels[rowId]);
            tr.Controls.Add(td);

            //Now the ddl
            td = new TableCell();

            td.Controls.Add(_dropDownLists[rowId]);
            tr.Controls.Add(td);

            dynamicform.Controls.Add(tr);
        }

        private void CreateDropDownLists(int count)
        {
            // CSV files get the full column choice list at every position; any other format gets
            // five fixed single-item lists at positions 0 to 4 (serial number and four matrix grid
            // values).
            if (_deviceImportFileFormat == DeviceImportFileFormatEnum.Csv)
            {
                for (short row = 0; row < count; row++)
                {
                    _dropDownLists[row] = new DropDownList { ID = string.Format("ddl{0}", row) };
                    _dropDownLists[row].PopulateDeviceImportColumn();
                }
            }
            else
            {
                var li = new ListItem(SyleLioMessageUtility.GetHtmlEncodedSystemMessage("GEN_LabelDeviceImportSerialNumber"), ((int)DeviceImportColumnsEnum.SerialNumber).ToString("D"));
                _dropDownLists[0] = new DropDownList { ID = "ddl0" };
                
                _dropDownLists[0].Items.Add(li);
                _dropDownLists[0].SelectedIndex = 0;
                _dropDownLists[0].Enabled = true;

                _dropDownLists[1] = new DropDownList { ID = "ddl1" };
                li = new ListItem(SyleLioMessageUtility.GetHtmlEncodedSystemMessage("GEN_LabelDeviceImportMatrixGridValues"), ((int)DeviceImportColumnsEnum.MatrixGridValues).ToString("D"));
                _dropDownLists[1].Items.Add(li);
                _dropDownLists[1].SelectedIndex = 0;
                _dropDownLists[1].Enabled = true;

                _dropDownLists[2] = new DropDownList { ID = "ddl2" };
                li = new ListItem(SyleLioMessageUtility.GetHtmlEncodedSystemMessage("GEN_LabelDeviceImportMatrixGridRows"), ((int)DeviceImportColumnsEnum.MatrixGridRows).ToString("D"));
                _dropDownLists[2].Items.Add(li);
                _dropDownLists[2].SelectedIndex = 0;
                _dropDownLists[2].Enabled = true;

                _dropDownLists[3] = new DropDownList { ID = "ddl3" };
                li = new ListItem(SyleLioMessageUtility.GetHtmlEncodedSystemMessage("GEN_LabelDeviceImportMatrixGridColumns"), ((int)DeviceImportColumnsEnum.MatrixGridColumns).ToString("D"));
                _dropDownLists[3].Items.Add(li);
                _dropDownLists[3].SelectedIndex = 0;
                _dropDownLists[3].Enabled = true;

                _dropDownLists[4] = new DropDownList { ID = "dd14" };
                li = new ListItem(SyleLioMessageUtility.GetHtmlEncodedSystemMessage("GEN_LabelDeviceImportMatrixGridRowHeader"), ((int)DeviceImportColumnsEnum.MatrixGridRowHeader).ToString("D"));
                _dropDownLists[4].Items.Add(li);
                _dropDownLists[4].SelectedIndex = 0;
                _dropDownLists[4].Enabled = true;

            }
        }

        /// <summary>
        /// Builds a "Column n :" caption row covering every field position, followed by one row per
        /// sample line.
        /// </summary>
        private void CreateHeader(int fields)
        {
            var columnText = new string[fields];
            for (int i = 1; i <= fields; i++)
            {
                columnText[i - 1] =  GetSystemMessage("GEN_LabelColumn")+" " + i + " :";
            }
            AddHeaderRow(0, columnText);

            // At most the first ten lines are shown; with 4 lines, the loop adds rows 1 to 4.
            var maxRows = 10;
            if (maxRows > _importList.Count)
            {
                maxRows = _importList.Count;
            }
            for (short row = 1; row <= maxRows; row++)
            {
                // Each line is split on every comma, so a sample row has as many cells as its own
                // line has fields, whatever the caption row holds.
                AddHeaderRow(row, ((string)_importList[row - 1]).Split(','));
            }
        }

        /// <summary>
        /// Each label reads "Column n", with n starting at 1, and turns red in btnAction_Click when
        /// its position repeats an earlier mapping.
        /// </summary>
        private void CreateLabelLists(int count)
        {
            for (short row = 0; row < count; row++)
            {
                _labels[row] = new Label();
                _labels[row].ID = string.Format("lbl{0}", row);
                _labels[row].Text = GetSystemMessage("GEN_LabelColumn")+ " "+ (row + 1);
            }
        }

        /// <summary>
        /// Fills the button texts, the browser title and the page header from system messages on
        /// every request.
        /// </summary>
        private void SetPageTitle()
        {
            btnAction.Text = GetSystemMessage("GEN_ButtonNext");
            btnClose.Text = GetSystemMessage("GEN_ButtonClose");
            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleImportDevice_aspx");
            lblPageHeader.Text = GetSystemMessage("frmTitleImportDevice2_aspx");
        }
    }
}
