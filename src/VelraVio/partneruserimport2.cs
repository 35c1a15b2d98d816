/*
 * Second step of the partner user import: the parsed users arrive in session as a DataSet, and the
 * page shows its first table in a checkbox grid. It also builds a label and a drop-down for every
 * column but one, so that each column can be mapped to a user field. For an Active Directory
 * import, the first three mappings are fixed and only the email and cell phone positions can be
 * chosen. On Next, btnAction_Click builds the map, requires a login user name mapping and writes a
 * "selected" column for the checked rows into the table. If there are no errors, it stores the map
 * in session and redirects to the third step. The AD flag is read from session on each request and
 * kept in ViewState across postbacks.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using System.Data;
using SyleLioClassLib;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using EO.Web;

namespace VelraVio
{
    public partial class PartnerUserImport2 : spCommonPage
    {      
        /// <summary>
        /// Whether the users came from Active Directory; it changes the drop-down contents, the
        /// label texts, the grid captions and the mapping logic.
        /// </summary>
        private bool _adImport;
        /// <summary>
        /// One drop-down and one label per mappable column, that is the table's column count minus
        /// one, paired by index.
        /// </summary>
        private DropDownList[] _dropDownLists;

        /// <summary>
        /// Parsed users from the previous step; Tables[0] feeds the grid and receives the
        /// "selected" column before the redirect.
        /// </summary>
        private DataSet _importList;
        /// <summary>
        /// For each mappable column, the UserImportColumnsEnum value it maps to, or -1 when it is
        /// unmapped or rejected as a duplicate.
        /// </summary>
        private ArrayList _importListMap;
        private Label[] _labels;

        protected void Page_Load(object sender, EventArgs e)
        {
            CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());
            SetCurrentTab(NavigationTabs.m_PartnerUserTab, null, null);
            SetPageTitle();

            _importList = (DataSet)Session["import_data"];

            if (Session["import_ad"] != null)
            {
                _adImport = (bool)Session["import_ad"];
            }

            // The mapping controls are built on every request, before the postback branch, with
            // stable IDs, so ASP.NET can restore the posted drop-down selections.
            CreateColumnSelectionSubPage();

            if (!IsPostBack)
            {
                try
                {              
                    // The flag is saved so that postbacks use the value the page was first shown
                    // with.
                    this.ViewState["import_ad"] = _adImport;

                    // With 30 rows in a table of 6 columns, the second text is chosen and %1 and
                    // %2 become 30 and 5; the second text applies above ten rows.
                    var info = GetSystemMessage((_importList.Tables[0].Rows.Count <= 10) ? "frmTitlePartnerUserImportPart2_aspxMsgImportInfo" : "frmTitlePartnerUserImportPart2_aspxMsgImportInfo2");

                    lblpdivImportSampleData.Text = GetSystemMessage("frmTitleImportPartner_aspxLabelDivSampleData");
                    lblpdivImportMapFields.Text = GetSystemMessage("frmTitleImportDevice2_aspxLabelDivMapFields");

                    info = info.Replace("%1",_importList.Tables[0].Rows.Count.ToString()).Replace("%2", (_importList.Tables[0].Columns.Count - 1).ToString());

                    DisplayFormErrorMsg(info, Color.White);

                    if (_adImport)
                    {
                        SetAdFilterInfo();
                    }

                    // Grid columns are added and the data bound only on the first load.
                    BuildGrid(-1);
                }
                catch (Exception ex)
                {
                    DisplayFormErrorMsg(ex.Message, Color.White);
                }
            }
            else
            {
                // On postback, the ViewState flag replaces the session value for the click
                // handlers, and all labels go back to black so that only this click's errors show
                // in red.
                _adImport = (bool)(this.ViewState["import_ad"]);
                ResetErrorLabels();
            }
        }

        /// <summary>
        /// Create the Column Selection SubPage dynamically
        /// </summary>
        private void CreateColumnSelectionSubPage()
        {
            // Any failure while building the controls is shown as a form message instead of ending
            // the request.
            try
            {
                int fields = GetColumnSelectionSubPageColumns();
                _dropDownLists = new DropDownList[fields];
                _labels = new Label[fields];

                CreateDropDownLists(fields);
                CreateLabelLists(fields);

                for (short row = 0; row < fields; row++)
                {
                    AddDropDownListRow(row);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.White);
            }
        }

        private void ResetErrorLabels()
        {
            foreach (Label lbl in _labels) lbl.ForeColor = Color.Black;
        }

        private void BuildGridHeader()
        {
            // Column 0 of the grid is the checkbox column; its header is replaced with raw HTML
            // for a checkbox that calls check_all.
            Grid1.Columns[0].HeaderText = "<input type=\"checkbox\" onclick=\"check_all();\" />";

            // The loop starts at 1, so the first table column gets no grid column; each remaining
            // column becomes a 175-pixel text column.
            for (int i = 1; i < _importList.Tables[0].Columns.Count; i++)
            {
                var gcol = new TextBoxColumn();
                gcol.DataType = GridColumnDataType.String;
                gcol.Width = 175;

                if (_adImport == false)
                {
                    gcol.HeaderText = _importList.Tables[0].Columns[i].ColumnName;
                    gcol.DataField = _importList.Tables[0].Columns[i].ColumnName;
                }
                else
                {
                    // For AD data, captions and data fields are set by position: 1 username, 2
                    // givenname, 3 sn, 4 mail, 5 mobile. A position above 5 gets a column with
                    // neither set.
                    switch (i)
                    {
                        case 1:
                            gcol.HeaderText = GetSystemMessage("GEN_LabelImportUsername");
                            gcol.DataField = "username";
                            break;
                        case 2:
                            gcol.HeaderText = GetSystemMessage("GEN_LabelImportFirstName");
                            gcol.DataField = "givenname";
                            break;
                        case 3:
                            gcol.HeaderText = GetSystemMessage("GEN_LabelImportLastName");
                            gcol.DataField = "sn";
                            break;
                        case 4:
                            gcol.HeaderText = GetSystemMessage("GEN_LabelImporteMail");
                            gcol.DataField = "mail";
                            break;
                        case 5:
                            gcol.HeaderText = GetSystemMessage("GEN_LabelImportCellPhone");
                            gcol.DataField = "mobile";
                            break;
                    }
                }

                Grid1.Columns.Add(gcol);
            }
        }

        private void BuildGrid(int inPageSize)
        {
            WebUtil.SetPagerSize(Grid1, 10, 17);

            try
            {
                BuildGridHeader();
                Grid1.DataSource = _importList.Tables[0];
                Grid1.DataBind();
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red);
            }
        }

        /// <summary>
        /// Marks the rows the user checked by adding a fresh boolean "selected" column to the
        /// import table; it returns false with a message when no row is checked.
        /// </summary>
        private (Boolean result, string errorMessage) UpdateSelectedUsersInImportTable()
        {
            if (Grid1.CheckedItems.Length == 0)
            {
                return (false, "You have not selected (checked) any users to import.");
            }

            // Any earlier "selected" column is dropped, so a repeated click starts over; a failure
            // while removing it is ignored.
            if (_importList.Tables[0].Columns.Contains("selected"))
            {
                try
                {
                    _importList.Tables[0].Columns.Remove("selected");
                }
                catch (Exception)
                {
                }
            }

            // Adding a column with a default value writes that value into every existing row, so
            // all rows start unselected.
            var dc = new DataColumn("selected", typeof(Boolean));
            dc.DefaultValue = (Boolean)false;

            // When every row is checked, a default of true marks all rows at once; with 12 of 12
            // rows checked, the per-row lookup is skipped.
            if (Grid1.CheckedItems.Length == _importList.Tables[0].Rows.Count)
            {
                // Set all the rows to true instead of looping through selected users
                dc.DefaultValue  = (Boolean)true;
                _importList.Tables[0].Columns.Add(dc);
                return (true, string.Empty);
            }

            _importList.Tables[0].Columns.Add(dc);

            // Otherwise, each checked item's key is looked up in the id column; single quotes are
            // doubled so that a key such as O'Neil stays one string literal in the filter
            // expression, and the first match is set to true.
            foreach (GridItem row in Grid1.CheckedItems)
            {
                var id = row.Key.ToString();
                var dr = _importList.Tables[0].Select("id='" + id.Replace("'", "''") + "'");

                dr[0]["selected"] = (Boolean)true;
            }
            return (true, string.Empty);
        }

        /// <summary>
        /// Get Column Count minus "ID"
        /// </summary>
        /// <returns></returns>
        private int GetColumnSelectionSubPageColumns()
        {
            // A table with 6 columns gives 5 mapping rows.
            return _importList.Tables[0].Columns.Count -1;
        }

        /// <summary>
        /// Returns true when a lower index already maps to the value selected at columnIndex;
        /// rejected columns hold -1 and so never match. _importListMap must already be filled up to
        /// columnIndex.
        /// </summary>
        protected bool IsColumnAlreadyMapped(int columnIndex)
        {            
            for (int i = 0; i < columnIndex; i++)
            {
                if ((int)_importListMap[i] != -1 &&
                    (int)_importListMap[i] == (_dropDownLists[columnIndex].SelectedValue).ToInt32())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// If AD import isn't in play, the user needs to map the incoming column values to the appropriate user fields.
        /// _importListMap holds, for each import column, the UserImportColumnsEnum value it is mapped to, or -1 if it is not mapped.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void btnAction_Click(object sender, EventArgs e)
        {
            var errorMessage = new ArrayList();
            _importListMap = new ArrayList();
            int fields = GetColumnSelectionSubPageColumns();

            //first set the ImportListMap = nothing selected (-1)
            for (int i = 0; i < fields; i++)
            {
                _importListMap.Add(-1);
            }

            // Set only when some column maps to the login user name, which the next step requires.
            bool isBitfieldRequired = false;

            if (!_adImport)
            {
                for (int i = 0; i < fields; i++)
                {
                    if (_dropDownLists[i].SelectedValue == "-1") // This row wasn't selected for mapping
                    {
                        continue;
                    }

                    if (IsColumnAlreadyMapped(i))
                    {
                        // The duplicate message is added only once however many columns repeat,
                        // but every repeated column's label turns red.
                        if (!errorMessage.Contains(GetSystemMessage("frmTitlePartnerUserImportPart2_aspxMsgDupColumn")))
                        {
                            errorMessage.Add(GetSystemMessage("frmTitlePartnerUserImportPart2_aspxMsgDupColumn"));
                        }
                        _labels[i].ForeColor = Color.Red;
                        continue;
                    }

                    _importListMap[i] = (_dropDownLists[i].SelectedValue).ToInt32(); //record that the current column (_items index) was selected and is mapped to the ddl value
                    // A column that maps cleanly goes back to black, even if an earlier click had
                    // marked it.
                    _labels[i].ForeColor = Color.Black;

                    if ((_dropDownLists[i].SelectedValue).ToInt32() == (int)UserImportColumnsEnum.LoginUserName) // the user selected login username
                    {
                        isBitfieldRequired = true;
                    }

                }
            }
            else // AD import - the first columns are fixed by this process
            {
                // For AD data, positions 0 to 2 are always username, first name and last name, so
                // only the email and cell phone drop-downs are read and the login requirement is
                // met.
                _importListMap[0] = (int)UserImportColumnsEnum.LoginUserName;
                _importListMap[1] = (int)UserImportColumnsEnum.FirstName;
                _importListMap[2] = (int)UserImportColumnsEnum.LastName;
                _importListMap[3] = ((_dropDownLists[3].SelectedValue).ToInt32()); //record that the current column (_items index) was selected and is mapped to the ddl value
                _importListMap[4] = ((_dropDownLists[4].SelectedValue).ToInt32()); //record that the current column (_items index) was selected and is mapped to the ddl value
                isBitfieldRequired = true;
            }

            //Check that a column is mapped to the login user name, since it is required
            if (!isBitfieldRequired)
            {
                errorMessage.Add(GetSystemMessage("frmTitlePartnerUserImportPart2_aspxMsgLoginUserNameMissing")); // "Login User Name is required"
            }

            // This runs on every click, even when mapping errors exist, so the "selected" column
            // always reflects the latest checked rows.
            var (result, message) = UpdateSelectedUsersInImportTable();

            if (!result)
            {
                errorMessage.Add(message);
            }

            //If no error messages were posted, go on to the next import step
            if (errorMessage.Count == 0)
            {
                // The map is stored only when no error was collected; passing false to Redirect
                // lets the request finish.
                Session["import_data_map"] = _importListMap;
                Response.Redirect("partneruserimport3.aspx", false);
            }
            // Shows the collected messages in red, one per entry.
            DisplayFormErrorMsg(errorMessage, Color.Red, null, false, true);
        }

        protected void btnAction_Close(object sender, EventArgs e)
        {
            // Drops the parsed users and file name from session before returning to the partner
            // user list.
            Session["import_data"] = null;
            Session["import_filename"] = null;
            Response.Redirect("partnerusers.aspx", false);
        }

        /// <summary>
        /// Builds one table row with the label right-aligned and the drop-down left-aligned in
        /// their own cells.
        /// </summary>
        private void AddDropDownListRow(short rowId)
        {
            var tr = new TableRow();

            //Do the label first
            var lbl = new TableCell();
            lbl.HorizontalAlign = HorizontalAlign.Right;

            //assign the label control in the lbl table cell
            lbl.Controls.Add(_labels[rowId]);
            tr.Controls.Add(lbl);

            //Now the ddl
            var ddl = new TableCell();
            ddl.HorizontalAlign = HorizontalAlign.Left;

            ddl.Controls.Add(_dropDownLists[rowId]);
            tr.Controls.Add(ddl);

            dynamicform.Controls.Add(tr);
        }

        private void CreateDropDownLists(int count)
        {
            for (short row = 0; row < count; row++)
            {
                _dropDownLists[row] = new DropDownList();
                // IDs follow the row index ("ddl0", "ddl1", ...), so they stay the same on every
                // request.
                _dropDownLists[row].ID = "ddl" + row;
                _dropDownLists[row].Width = Unit.Pixel(180);

                // Without AD, every row gets the full column list. With AD, rows 0 to 2 get one
                // fixed item and rows 3 and 4 get the AD list with email or cell phone
                // preselected. Rows after 4 stay empty.
                if (!_adImport)
                {
                    _dropDownLists[row].PopulateImportColumn();
                }
                else
                {
                    _dropDownLists[row].Items.Clear();
                    ListItem li = null;

                    switch (row)
                    {
                        case 0:  // username
                            li = new ListItem(GetSystemMessage("GEN_LabelImportUsername"), ((int)UserImportColumnsEnum.LoginUserName).ToString("D"));
                            break;
                        case 1:  // first name
                            li = new ListItem(GetSystemMessage("GEN_LabelImportFirstName"), ((int)UserImportColumnsEnum.FirstName).ToString("D"));
                            break;
                        case 2:  //last name
                            li = new ListItem(GetSystemMessage("GEN_LabelImportLastName"), ((int)UserImportColumnsEnum.LastName).ToString("D"));
                            break;
                        case 3:  // email
                            PopulateAdImportColumn(_dropDownLists[row]);
                            _dropDownLists[row].SelectedValue = ((int)UserImportColumnsEnum.Email).ToString("D");
                            break;
                        case 4:  //  cell phone
                            PopulateAdImportColumn(_dropDownLists[row]);
                            _dropDownLists[row].SelectedValue = ((int)UserImportColumnsEnum.CellPhone).ToString("D");
                            break;
                    }
                    if (li != null)
                    {
                        _dropDownLists[row].Items.Add(li);

                        //disable changing AD fields
                        if (row <= 2)
                        {
                            // The three fixed AD fields cannot be changed, which keeps them in
                            // line with the fixed map written in btnAction_Click.
                            _dropDownLists[row].Enabled = false;
                        }
                        _dropDownLists[row].SelectedIndex = 0;
                    }
                    
                }
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch: "Select" with value -1, then the five fields that AD can
        /// supply, then five more that are shown but disabled.
        /// </summary>
        private void PopulateAdImportColumn(DropDownList dropDownList)
        {
            dropDownList.Items.Clear();
            dropDownList.Items.Add(new ListItem(GetSystemMessage("GEN_LabelImportSelect"), "-1"));
            dropDownList.Items.Add(new ListItem(GetSystemMessage("GEN_LabelImportUsername"), ((int)UserImportColumnsEnum.LoginUserName).ToString("D")));
            dropDownList.Items.Add(new ListItem(GetSystemMessage("GEN_LabelImportFirstName"), ((int)UserImportColumnsEnum.FirstName).ToString("D")));
            dropDownList.Items.Add(new ListItem(GetSystemMessage("GEN_LabelImportLastName"), ((int)UserImportColumnsEnum.LastName).ToString("D")));
            dropDownList.Items.Add(new ListItem(GetSystemMessage("GEN_LabelImporteMail"), ((int)UserImportColumnsEnum.Email).ToString("D")));
            dropDownList.Items.Add(new ListItem(GetSystemMessage("GEN_LabelImportCellPhone"), ((int)UserImportColumnsEnum.CellPhone).ToString("D")));
            AddDisabledAdImportItem(dropDownList, GetSystemMessage("GEN_LabelImportPassword"), ((int)UserImportColumnsEnum.Password).ToString("D"));
            AddDisabledAdImportItem(dropDownList, GetSystemMessage("GEN_LabelPIN"), ((int)UserImportColumnsEnum.Pin).ToString("D"));
            AddDisabledAdImportItem(dropDownList, GetSystemMessage("GEN_LabelSerialNumber"), ((int)UserImportColumnsEnum.SerialNumber).ToString("D"));
            AddDisabledAdImportItem(dropDownList, GetSystemMessage("GEN_LabelUserSsoName"), ((int)UserImportColumnsEnum.SsoName).ToString("D"));
            AddDisabledAdImportItem(dropDownList, GetSystemMessage("GEN_LabelTokenAlias"), ((int)UserImportColumnsEnum.TokenAlias).ToString("D"));
            dropDownList.SelectedIndex = 0;
        }

        /// <summary>
        /// Adds an item that appears in the list but cannot be chosen, with a suffix that tells the
        /// user why.
        /// </summary>
        private static void AddDisabledAdImportItem(DropDownList dropDownList, string label, string value)
        {
            var li = new ListItem(label + " (not available for AD import)", value) { Enabled = false };
            dropDownList.Items.Add(li);
        }

        private void CreateLabelLists(int count)
        {
            for (short row = 0; row < count; row++)
            {
                _labels[row] = new Label();
                _labels[row].ID = "lbl" + row;
                _labels[row].Width = Unit.Pixel(170);

                // Without AD, labels read "Column n:" from 1 upward; with AD, rows 0 to 4 show the
                // field names instead.
                if (!_adImport)
                {
                    _labels[row].Text =  GetSystemMessage("GEN_LabelColumn")+" " + (row + 1) + ":";
                }
                else
                {
                    switch (row)
                    {
                        case 0:
                            _labels[row].Text = GetSystemMessage("GEN_LabelImportUsername") + ":";
                            break;
                        case 1:
                            _labels[row].Text = GetSystemMessage("GEN_LabelImportFirstName") + ":";
                            break;
                        case 2:
                            _labels[row].Text = GetSystemMessage("GEN_LabelImportLastName") + ":";
                            break;
                        case 3:
                            _labels[row].Text = GetSystemMessage("GEN_LabelImporteMail") + ":";
                            break;
                        case 4:
                            _labels[row].Text = GetSystemMessage("GEN_LabelImportCellPhone") + ":";
                            break;
                    }
                } 
                    
            }
        }

        private void SetAdFilterInfo()
        {
            pnlAdFilterInfo.Visible = true;

            string group = Session["frmTitlePartnerUserImport_aspx_ADGroup"] as string;
            string filter = Session["frmTitlePartnerUserImport_aspx_ADGroupFilter"] as string;

            // A group takes precedence over a filter; when both are empty, the text says all users
            // are imported.
            if (!String.IsNullOrEmpty(group))
            {
                lblAdFilterInfo.Text = "Active Directory Import - Group: " + group;
                return;
            }

            if (!String.IsNullOrEmpty(filter))
            {
                lblAdFilterInfo.Text = "Active Directory Import - Filter: " + filter;
                return;
            }

            lblAdFilterInfo.Text = "Active Directory Import - All Users";
        }

        private void SetPageTitle()
        {
            // Fills the button texts, the browser title and the page header on every request.
            btnAction.Text = GetSystemMessage("GEN_ButtonNext");
            btnClose.Text = GetSystemMessage("GEN_ButtonClose");
            this.Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitlePartnerUserImport_aspx");
            lblPageHeader.Text = GetSystemMessage("frmTitlePartnerUserImportPart2_aspx");

        }
    }
}
