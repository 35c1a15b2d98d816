/*
 * Shows the audit log in a grid that can be filtered by severity, type, action, partner, a
 * user-name comparator, API key, IP address, authentication status, date range and an SSO-identity
 * column. On the first request, Page_Load resolves each filter from the query string, then the
 * session, then a default. It writes the result back to the session, fills the controls and calls
 * BuildGrid. On a postback it only restores the fields from the session, and each change handler
 * then updates one field and its session key and calls BuildGrid. Deletion takes two steps: ids or
 * a delete-all flag are put in the session, and a confirmation dialog's button then acts on them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Drawing;
using SyleLioClassLib.Database;
using EO.Web;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using System.ServiceModel;


namespace VelraVio
{
    public partial class AuditList : spCommonPage
    {
        #region Private Members

        /// <summary>
        /// Stays null until Page_Load or a date handler assigns it; BuildGrid passes it to the
        /// query as is.
        /// </summary>
        private DateTime? _endDate;
        /// <summary>
        /// The -1 here is only a starting value; Page_Load replaces it from the session or with
        /// AuditAction.All on every request.
        /// </summary>
        private Int32 _auditAction = -1;
        /// <summary>
        /// Held as the enum's integer written as a string, the same form the comparator dropdown
        /// uses for its values and that the session key stores.
        /// </summary>
        private string _auditPartnerUserComparator = ((int)FilterQueryComparatorsEnum.None).ToString();
        private Int32 _auditType = -1;
        private Int32 _partnerId = -1;
        private Int32 _severity = -1;
        /// <summary>
        /// Page_Load overwrites this in both of its branches, so the start-of-week value never
        /// reaches BuildGrid.
        /// </summary>
        private DateTime? _startDate = new DateTime?(DateTimeExtensions.GetStartOfWeekDate());
        private string _apiKeyFilter = string.Empty;
        private string _ipAddressFilter = string.Empty;
        /// <summary>
        /// Only the "Status" query string or the session sets this; no control on the page changes
        /// it.
        /// </summary>
        private Int32 _auditStatus = AuthServerAuditStatus.All.Id;
        /// <summary>
        /// Controls both whether grid column 4 is visible and whether BuildGrid asks the query for
        /// SSO identity data.
        /// </summary>
        private bool _includeSsoIdentity = false;

        #endregion Private Members

        #region Event Handlers

        // -------------------------------------------------------------
        // Page Managment
        // -------------------------------------------------------------


        protected void Page_Load(Object sender, EventArgs e)
        {
            //
            // First thing is to validate login/session
            //
            CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleApplicationOwnerList());

            //
            // Set the title on the form
            //



            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleAudit_aspx");

            //
            // This is needed to highlight the current tab
            //
            SetCurrentTab(NavigationTabs.m_AuditTab);

            //
            // Build the JS imbedded images for grid
            //
            RegisterIconScriptBlock();

            // 
            // Things to do only the first time we see this page
            //
            if (IsPostBack == false)
            {

                //***
                /*
                 * Initialize Constants
                 * */

                lblPageHeader.Text = GetSystemMessage("GEN_LabelAudit");
                lblStartDate.Text = GetSystemMessage("GEN_LabelAuditStartDate");
                lblEndDate.Text = GetSystemMessage("GEN_LabelAuditEndDate");
                lblSeverity.Text = GetSystemMessage("GEN_LabelAuditSeverity") + ":";
                lblUserFilter.Text = GetSystemMessage("frmTitlePartnerUsers_aspxLabelFilterUsers");
                lblAction.Text = GetSystemMessage("GEN_LabelAuditAction") + ":";
                lblApiKey.Text = GetSystemMessage("DashboardLabelApiKey");
                lblIpAddress.Text = GetSystemMessage("DashboardLabelIpAddress");
                btlDeleteCheckItems.Text = GetSystemMessage("frmTitleAudit_aspxButtonDeleteCheckedItems");
                lblPageSize.Text = GetSystemMessage("GEN_PageSize");
                btnResetFilters.Text = GetSystemMessage("frmTitlePartnerUsers_aspxLabelResetFilters");

                /*********************************************************/

                // Audit Severity
                _severity = AuditSeverity.All.Id();

                // The query string has priority and its value is also saved to the session;
                // without one, the saved session value is used; failing both, the All default is
                // stored. For example, ?Severity=3 sets the field and the session to 3. If ToInt32
                // throws, the All default stays in the field and the session is left as it was.
                String severityQString = Request.QueryString["Severity"];
                if (severityQString.IsNullOrEmpty() == false)
                {
                    try
                    {
                        _severity = severityQString.ToInt32();

                        Session["AuditFilterSeverity"] = _severity;
                    }
                    catch { }
                }
                else if ((Session["AuditFilterSeverity"] != null))
                {
                    _severity = (Int32)Session["AuditFilterSeverity"];
                }
                else
                {
                    Session["AuditFilterSeverity"] = _severity;
                }

                // Fills the severity dropdown and preselects the resolved value.
                ddlSeverity.PopulateAuditSeverity(_severity);


                // Audit Type
                _auditType = AuditType.All.Id();

                // Resolved with the same query string, then session, then default order as
                // severity; there is no dropdown for type, so only a link or a saved session value
                // changes it.
                String auditTypeQString = Request.QueryString["Type"];// string passes an type from another page , possibly from the Dashboard
                if (auditTypeQString.IsNullOrEmpty() == false)
                {
                    try
                    {
                        _auditType = auditTypeQString.ToInt32();

                        Session["AuditFilterAuditType"] = _auditType; //if a new value from query string then should be used as the filter
                    }
                    catch { }
                }
                else if ((Session["AuditFilterAuditType"] != null)) // if not from a query string use what was used as most recently saved
                {
                    _auditType = (Int32)Session["AuditFilterAuditType"];//otherwise use saved.
                }
                else // if nothing in session store then this is the first time uer
                {
                    Session["AuditFilterAuditType"] = _auditType;
                }


                // Partner User Name Comparator
                if (Session["PartnerFilterUserName"] != null)
                {
                    // BuildGrid writes this session key on each rebuild, so the text box shows the
                    // name filter used last.
                    tbxUserFilter.Text = (String)Session["PartnerFilterUserName"];
                }

                if (Session["AuditPartnerFilterUserNameCmp"] != null)
                {
                    // UpdateComparatorTextBox saves this key, so the comparator chosen before
                    // survives a fresh load of the page.
                    _auditPartnerUserComparator = (String)Session["AuditPartnerFilterUserNameCmp"];
                }

                ddlFilterComparator.PopulateQueryFilterComparator(_auditPartnerUserComparator);

                // Sets the visibility of the name text box and its button for the restored
                // comparator and writes the comparator back to the session.
                UpdateComparatorTextBox(_auditPartnerUserComparator);


                // Partner filter
                if (Session["FilterPartnerId"] != null)
                {
                    // Reads the partner chosen last, a session key shared under the name
                    // FilterPartnerId; -1 remains when it is absent.
                    _partnerId = (Int32)Session["FilterPartnerId"];
                }

                //
                // If not super admin then limit partner list, or get current filter
                //
                if (SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) == false)
                {
                    // Users who are not super admins are always pinned to their own partner,
                    // whatever the session holds.
                    _partnerId = m_ospSession.PartnerId;
                }
                else if (Session["FilterPartnerId"] != null)
                {
                    _partnerId = (Int32)Session["FilterPartnerId"];
                }

                // The page keeps its own partner key, which the postback branch casts directly, so
                // it is written on every first load.
                Session["FilterAuditPartnerId"] = _partnerId;

                if (SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
                {
                    lblClient.Text = GetSystemMessage("GEN_LabelPartner");
                    // Must run after _partnerId is resolved, because LoadPartners preselects that
                    // id in the partner dropdown.
                    LoadPartners();
                }
                else
                {
                    // Hides the whole partner-picker row for users who are not super admins.
                    trAdmin.Visible = false;
                }

                // Audit Action
                if ((Session["AuditFilterAction"] != null))
                {
                    // The action filter has no query-string source; it comes only from the session
                    // or the All default.
                    _auditAction = (Int32)Session["AuditFilterAction"];
                }
                else
                {
                    _auditAction = AuditAction.All.Id;
                    Session["AuditFilterAction"] = _auditAction;
                }

                // Fills the action dropdown and preselects the resolved action.
                ddlAction.PopulateAuditAction(_auditAction);

                // Authentication Status (from query string only, no filter UI)
                String statusQS = Request.QueryString["Status"];
                // Same precedence as severity: the query string is saved when it parses, otherwise
                // the session value is used, otherwise All is stored.
                if (statusQS.IsNullOrEmpty() == false)
                {
                    try
                    {
                        _auditStatus = statusQS.ToInt32();
                        Session["AuditFilterStatus"] = _auditStatus;
                    }
                    catch { }
                }
                else if (Session["AuditFilterStatus"] != null)
                {
                    _auditStatus = (Int32)Session["AuditFilterStatus"];
                }
                else
                {
                    Session["AuditFilterStatus"] = _auditStatus;
                }

                // API Key and IP Address filters
                if (Session["AuditFilterApiKey"] != null)
                    _apiKeyFilter = Session["AuditFilterApiKey"].ToString();
                else
                    Session["AuditFilterApiKey"] = _apiKeyFilter;

                if (Session["AuditFilterIpAddress"] != null)
                    _ipAddressFilter = Session["AuditFilterIpAddress"].ToString();
                else
                    Session["AuditFilterIpAddress"] = _ipAddressFilter;

                // Runs after _partnerId and both text filters are resolved, because it lists
                // values for that partner and preselects the saved API key and IP address.
                PopulateFilterDropdowns();

                //Time Period Filter
                DateTime current = DateTime.Now;

                // The default start is midnight of today in the user's time zone, converted back
                // to server time. For example, if the user's local time is 14:30, the start
                // becomes local 00:00 of that day, expressed in server time.
                DateTime localStart = current.ConvertServerTimeToLocalTime(m_ospSession.TimeZone);
                localStart = new DateTime(localStart.Year, localStart.Month, localStart.Day, 0, 0, 0, 0); //start sample at 00:00 of same local date.
                _startDate = localStart.ConvertLocalTimeToServerTime(m_ospSession.TimeZone);

                String startQS = Request.QueryString["Start"];
                if (startQS.IsNullOrEmpty() == false)
                {
                    try
                    {
                        // A Start value from the query string is parsed as given, with no
                        // time-zone conversion; if the parse fails, the midnight default stays.
                        _startDate = DateTime.Parse(startQS);
                    }
                    catch { }
                }
                else
                {
                    try
                    {
                        // the session can have old values that no longer work. This may be becuase of a new time zone settings.
                        // if there are any problems then we just skip reading the time period from the session. 
                        if (Session["AuditFilterStartDate"] != null)
                        {
                            _startDate = (DateTime)Session["AuditFilterStartDate"];
                        }
                    }
                    catch { }
                }

                // Written back whatever its source, because the postback branch casts this key
                // without a null check.
                Session["AuditFilterStartDate"] = _startDate;
                dtPickerStart.SelectedDate = _startDate.Value;

                // get end date from present

                DateTime server = current.ConvertServerTimeToLocalTime(m_ospSession.TimeZone);
                server = server.ConvertLocalTimeToServerTime(m_ospSession.TimeZone);
                _endDate = new DateTime(server.Year, server.Month, server.Day, 23, 59, 59, 999);// end sample at 23:59 of same local date.

                // The end date follows the same precedence as the start date: a parsed End query
                // string, then the session, then the default computed above.
                String endQS = Request.QueryString["End"];
                if (endQS.IsNullOrEmpty() == false)
                {
                    try
                    {
                        _endDate = DateTime.Parse(endQS);
                    }
                    catch { }
                }
                else if ((Session["AuditFilterEndDate"] != null))
                {
                    _endDate = (DateTime)Session["AuditFilterEndDate"];

                }

                // Written back so the postback branch's direct cast finds a value.
                Session["AuditFilterEndDate"] = _endDate;
                dtPickerEnd.SelectedDate = _endDate.Value;

                //***
                // Set column names based upon current language choice
                //**************************************************************
                Grid1.Columns[0].HeaderText = "<input type=\"checkbox\" onclick=\"check_all();\" />";
                // The column indices are fixed and must match the grid's column order. Column 0
                // gets a raw HTML checkbox whose click calls the client-side check_all() script,
                // column 4 is the SSO identity column, and column 12 holds the request data.
                Grid1.Columns[1].HeaderText = String.Empty;
                Grid1.Columns[2].HeaderText = GetSystemMessage("GEN_LabelUser");

                Grid1.Columns[3].HeaderText = GetSystemMessage("GEN_LabelLoginName");

                Grid1.Columns[4].HeaderText = GetSystemMessage("GEN_LabelSSOIdentity");
                Grid1.Columns[5].HeaderText = GetSystemMessage("GEN_LabelAuditDate");
                Grid1.Columns[6].HeaderText = GetSystemMessage("GEN_LabelAuditAction");
                Grid1.Columns[7].HeaderText = GetSystemMessage("GEN_LabelAuditResult");
                Grid1.Columns[8].HeaderText = GetSystemMessage("GEN_LabelAuditResultCode");
                Grid1.Columns[9].HeaderText = GetSystemMessage("GEN_LabelAuditIPv4");
                Grid1.Columns[10].HeaderText = GetSystemMessage("GEN_LabelAuditIPv6");
                Grid1.Columns[11].HeaderText = GetSystemMessage("GEN_LabelAuditApiKeyName");
                Grid1.Columns[12].HeaderText = GetSystemMessage("GEN_LabelAuditRequestData");
                // Request Data column is only visible to superadmins
                Grid1.Columns[12].Visible = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser);

                // Include SSO Identity checkbox
                cbIncludeSsoIdentity.Text = GetSystemMessage("frmTitleAudit_aspxLabelIncludeSsoIdentity");
                // A missing session value falls back to false, which is then stored, so later
                // postbacks read a defined flag.
                if (Session["AuditFilterIncludeSsoIdentity"] != null)
                {
                    _includeSsoIdentity = (bool)Session["AuditFilterIncludeSsoIdentity"];
                }
                else
                {
                    Session["AuditFilterIncludeSsoIdentity"] = _includeSsoIdentity;
                }
                // The checkbox, the field and column 4's visibility are kept in step here, in
                // cbIncludeSsoIdentity_CheckedChanged and in the reset handler.
                cbIncludeSsoIdentity.Checked = _includeSsoIdentity;

                // SSO Identity column is only visible when checkbox is checked
                Grid1.Columns[4].Visible = _includeSsoIdentity;

                // set the date format for date range picker
                dtPickerStart.PickerFormat = m_ospSession.DateFormat;
                // Both pickers use the user's session date format.
                dtPickerEnd.PickerFormat = m_ospSession.DateFormat;

                // Build the table of audit items
                BuildGrid();
            }
            else
            {
                // On postbacks the fields start from their initializers, so every filter is
                // reloaded from the session. The first six values are cast directly and need the
                // first-load branch to have stored them; the last four fall back to defaults when
                // their keys are absent.
                _severity = (Int32)Session["AuditFilterSeverity"];
                _partnerId = (Int32)Session["FilterAuditPartnerId"];
                _auditType = (Int32)Session["AuditFilterAuditType"];
                _auditAction = (Int32)Session["AuditFilterAction"];
                _startDate = (DateTime)Session["AuditFilterStartDate"];
                _endDate = (DateTime)Session["AuditFilterEndDate"];
                _apiKeyFilter = Session["AuditFilterApiKey"]?.ToString() ?? String.Empty;
                _ipAddressFilter = Session["AuditFilterIpAddress"]?.ToString() ?? String.Empty;
                _auditStatus = Session["AuditFilterStatus"] != null ? (Int32)Session["AuditFilterStatus"] : SyleLioClassLib.Constants.AuthServerAuditStatus.All.Id;
                _includeSsoIdentity = Session["AuditFilterIncludeSsoIdentity"] != null && (bool)Session["AuditFilterIncludeSsoIdentity"];

                // The only postback is from the postback control, get the event and check if if
                // refresh
                String postBackEvent = Request[postEventSourceID];
                // Only a postback whose event source is "RefreshPage" rebuilds the grid here.
                // Button and dropdown postbacks rebuild through their own handlers, which run
                // after Page_Load.
                if (postBackEvent.Equals("RefreshPage", StringComparison.OrdinalIgnoreCase))
                {
                    BuildGrid();
                }

            }
        }



        /// <summary>
        /// Only stages the checked ids and opens the confirmation dialog; the delete itself happens
        /// in btnConfirm_Click.
        /// </summary>
        protected void btlDeleteCheckItems_Click(Object sender, EventArgs e)
        {
            DeleteItems();
        }


        /// <summary>
        /// Clears only the delete-all flag. Any staged ids and the saved grid page stay in the
        /// session, and the next BuildGrid uses that saved page.
        /// </summary>
        protected void btnCancel_Click(Object sender, EventArgs e)
        {
            // Reset the DeleteAll Flag
            if (Session["DeleteAll"] != null)
            {
                Session["DeleteAll"] = false;
            }
        }

        /// <summary>
        /// Runs in a later request than the one that opened the dialog, so it relies on the
        /// session: a true DeleteAll flag means the whole log, otherwise the ids saved by
        /// DeleteItems.
        /// </summary>
        protected void btnConfirm_Click(Object sender, EventArgs e)
        {
            Object deleteAllSessionVar = Session["DeleteAll"];
            if ((deleteAllSessionVar != null) && ((Boolean)deleteAllSessionVar == true))
            {
                DeleteAllItems();

                // The flag is cleared after use so that a later confirm falls back to the per-item
                // path.
                Session["DeleteAll"] = false;

            }
            else
            {
                string errorMessage;
                // _partnerId was restored from the session in Page_Load, so the delete is scoped
                // to the partner currently filtered.
                if (WebUtil.DeleteItems(DeleteDialogItemEnum.AuditEntry, _partnerId, (ArrayList)Session["DeleteAuditIds"], null, false, out errorMessage, this))
                {
                    AddToastSuccessMessage(this.Page, this.GetType(), GetSystemMessage("AuditDeleteSucceeded"));
                }
                else
                {
                    AddToastErrorMessage(this.Page, this.GetType(), GetSystemMessage("AuditDeleteFailed"));
                }

            }

            // Rebuilding after either path also consumes the saved grid page, so the user stays on
            // the page they were viewing.
            BuildGrid();
        }

        protected void btnEmptyLog_Click(Object sender, EventArgs e)
        {
            // Sets the flag that btnConfirm_Click checks, then shows the same dialog used for
            // single deletes.
            Session["DeleteAll"] = true;
            lblMessage.Text = "Are you sure you wish to delete all audit entries?  This cannot be undone.";
            Dialog1.InitialState = DialogState.Visible;
        }


        /// <summary>
        /// Saves the text to view state; BuildGrid itself reads tbxUserFilter.Text and copies it to
        /// the session.
        /// </summary>
        protected void btnFilterUsers_Click(object sender, ImageClickEventArgs e)
        {
            //Update partner user name-filter in viewstate.
            ViewState["FilterUserName"] = tbxUserFilter.Text;
            BuildGrid();
        }

        protected void btnRefresh_Click(Object sender, EventArgs e)
        {
            // Re-runs the query with the filters currently held in the fields.
            BuildGrid();
        }

        protected void btnResetFilters_Click(object sender, EventArgs e)
        {
            //
            // Reset each filter combobox user picked to the default value.
            //
            _auditAction = AuditAction.All.Id;
            // Resets action, severity, API key, IP address, status, dates, comparator and SSO
            // column. It leaves the partner and the audit type as they are.
            _severity = AuditSeverity.All.Id();
            _apiKeyFilter = string.Empty;
            _ipAddressFilter = string.Empty;
            _auditStatus = SyleLioClassLib.Constants.AuthServerAuditStatus.All.Id;

            // Reset dropdown lists to show default values (not select them)
            ddlAction.PopulateAuditAction(_auditAction);
            ddlSeverity.PopulateAuditSeverity(_severity);
            // Index 0 is the "(Any)" item that PopulateFilterDropdowns adds first, matching the
            // empty filter strings set above.
            ddlApiKey.SelectedIndex = 0;  // Select "(Any)" option
            ddlIpAddress.SelectedIndex = 0;  // Select "(Any)" option

            // Each reset value goes to the session, so the next postback restores the defaults
            // rather than the old filters.
            Session["AuditFilterAction"] = _auditAction;
            Session["AuditFilterApiKey"] = _apiKeyFilter;
            Session["AuditFilterIpAddress"] = _ipAddressFilter;
            Session["AuditFilterSeverity"] = _severity;
            Session["AuditFilterStatus"] = _auditStatus;

            //Reset settings for the time period drop-downs.
            DateTime localStart = DateTime.Now.ConvertServerTimeToLocalTime(m_ospSession.TimeZone);
            localStart = new DateTime(localStart.Year, localStart.Month, localStart.Day, 0, 0, 0, 0); //start sample at 00:00 of same local date.
            // Same midnight-local default as the first load, converted to server time.
            _startDate = localStart.ConvertLocalTimeToServerTime(m_ospSession.TimeZone);

            dtPickerStart.SelectedDate = _startDate.Value;

            DateTime localEnd = DateTime.Now.ConvertServerTimeToLocalTime(m_ospSession.TimeZone);
            localEnd = localEnd.ConvertLocalTimeToServerTime(m_ospSession.TimeZone);//end of day 23:59:59.999

            _endDate = new DateTime(localEnd.Year, localEnd.Month, localEnd.Day, 23, 59, 59, 999);

            dtPickerEnd.SelectedDate = _endDate.Value;

            Session["AuditFilterStartDate"] = _startDate;
            Session["AuditFilterEndDate"] = _endDate;

            //Reset user name filter combox box and text box
            ddlFilterComparator.SelectedValue = ((int)FilterQueryComparatorsEnum.None).ToString();
            // Setting the comparator to None hides the name text box, and BuildGrid then sees None
            // and clears the name text and its session key.
            UpdateComparatorTextBox(((int)FilterQueryComparatorsEnum.None).ToString());

            // Reset Include SSO Identity checkbox
            _includeSsoIdentity = false;
            Session["AuditFilterIncludeSsoIdentity"] = _includeSsoIdentity;
            cbIncludeSsoIdentity.Checked = _includeSsoIdentity;
            // Hides column 4 to match the unchecked checkbox.
            Grid1.Columns[4].Visible = _includeSsoIdentity;

            //Fetch and present filterd records by default values of drop-downs.
            BuildGrid();
        }

        // -------------------------------------------------------------
        // Method: ddlAction_SelectedIndexChanged
        //
        // Event handle for on index changed event of Actions filter.
        // Update the filter and builds the grid.
        // -------------------------------------------------------------
        protected void ddlAction_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The dropdown value is the action id as a string; it is saved so that Page_Load
            // restores it on later postbacks.
            _auditAction = StringExtensions.ToInt32(ddlAction.SelectedValue);
            Session["AuditFilterAction"] = _auditAction;

            BuildGrid();

        }

        // -------------------------------------------------------------
        // Method: ddlClient_OnSelectedIndexChanged
        //
        // Event handle for on index changed event of partner/ client filter.
        // Update the filter and builds the grid.
        // -------------------------------------------------------------
        protected void ddlClient_SelectedIndexChanged(object sender, EventArgs e)
        {

            // The chosen partner always goes to the page's own session key, but the shared
            // FilterPartnerId key is updated only for non-negative ids.
            _partnerId = ddlClient.SelectedValue.ToInt32();

            if (_partnerId >= 0)
            {
                Session["FilterPartnerId"] = _partnerId;
            }


            Session["FilterAuditPartnerId"] = _partnerId;

            BuildGrid();

        }//ddlClient_SelectedIndexChanged

        // -------------------------------------------------------------
        // Method: ddlFilterComparator_SelectedIndexChanged
        //
        // Event handle for on index changed event of user name filter.
        // Update the filter and hide/show the user name-filter text box.
        // -------------------------------------------------------------
        protected void ddlFilterComparator_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Shows or hides the name text box for the new comparator and saves the comparator to
            // the session.
            UpdateComparatorTextBox(ddlFilterComparator.SelectedValue);

            //Do not show current page
            BuildGrid(filterComparatorChange: true);

        }//ddlFilterComparator_SelectedIndexChanged

        protected void ddlPageSize_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A value that converts to -1 falls back to a size of 20.
            var newPageSize = StringExtensions.ConvertIdToInt32(ddlPageSize.SelectedValue);
            newPageSize = newPageSize != -1 ? newPageSize : 20;
            // Passing the size straight to BuildGrid lets this rebuild use it without reading it
            // back from the request.
            UserUiSettings.SaveAuditPageSize(Response, newPageSize.ToString());
            BuildGrid(newPageSize);
        }

        // -------------------------------------------------------------
        // Method: ddlSeverity_SelectedIndexChanged
        //
        // Event handle for on index changed event of Severity filter.
        // Update the filter and builds the grid.
        // -------------------------------------------------------------
        protected void ddlSeverity_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Saved so that Page_Load restores this severity on later postbacks.
            _severity = StringExtensions.ToInt32(ddlSeverity.SelectedValue);
            Session["AuditFilterSeverity"] = _severity;

            BuildGrid();

        }

        // -------------------------------------------------------------
        // Method: dtPickerEnd_SelectionChanged
        //
        // Event handle for on index changed event of End date filter.
        // Update the filter and builds the grid.
        // -------------------------------------------------------------
        protected void dtPickerEnd_SelectionChanged(object sender, EventArgs e)
        {
            // The picked day is taken as the user's local date and moved to 23:59:59.999 so the
            // whole day is included. For example, picking 5 March gives local 5 March
            // 23:59:59.999, which is then converted to server time.
            DateTime localEnd = new DateTime(dtPickerEnd.SelectedDate.Year,
                                                   dtPickerEnd.SelectedDate.Month,
                                                   dtPickerEnd.SelectedDate.Day,
                                                   23,
                                                   59,
                                                   59,
                                                   999);

            _endDate = localEnd.ConvertLocalTimeToServerTime(m_ospSession.TimeZone);
            Session["AuditFilterEndDate"] = _endDate;
            BuildGrid();
        }



        // -------------------------------------------------------------
        // Method: dtPickerStart_SelectionChanged
        //
        // Event handle for on index changed event of start filter.
        // Update the filter and builds the grid.
        // -------------------------------------------------------------
        protected void dtPickerStart_SelectionChanged(object sender, EventArgs e)
        {
            // Builds local midnight of the picked day; with the end handler, this makes a date
            // range that covers whole local days.
            DateTime localStart = new DateTime(dtPickerStart.SelectedDate.Year,
                                               dtPickerStart.SelectedDate.Month,
                                               dtPickerStart.SelectedDate.Day,
                                               0,
                                               0,
                                               0,
                                               0); //start sample at 00:00 of same local date

            // Stored in server time, the same form the query receives.
            _startDate = localStart.ConvertLocalTimeToServerTime(m_ospSession.TimeZone);
            Session["AuditFilterStartDate"] = _startDate;
            BuildGrid();
        }
        #endregion Event Handlers

        #region UI Builder methods

        // ---------------------------------------------------------
        // Method: BuildGrid
        //
        // Builds the grid for audit entries
        // ---------------------------------------------------------
        private void BuildGrid(Int32 inPageSize = -1, bool filterComparatorChange = false)
        {
            // Each call opens its own connection, and the finally block closes it whether the
            // query succeeds, fails or never connects.
            Connection dbConn = new Connection();

            try
            {
                if (dbConn.Connect())
                {
                    dbConn.OpenConnection();
                    // The cap is passed to the query as maxRecords and is also used below to tell
                    // whether the result may have been cut off.
                    Int32 maximumAuditRecords = WebUtil.GetMaxAuditRecordCount();

                    // Page size
                    var pageSize = inPageSize == -1 ? UserUiSettings.GetAuditPageSize(Request) : inPageSize;
                    WebUtil.SetPagerSize(Grid1, pageSize);

                    // Refills the page-size dropdown so that it shows the size in use.
                    ddlPageSize.PopulateGridPageSizeLength(pageSize.ToString());

                    // Enum.Parse accepts the numeric string the dropdown holds; a value it cannot
                    // parse throws, and the catch below reports it.
                    FilterQueryComparatorsEnum queryComparator = (FilterQueryComparatorsEnum)Enum.Parse(typeof(FilterQueryComparatorsEnum), ddlFilterComparator.SelectedValue);
                    // With no comparator selected, the name filter is cleared both on screen and
                    // in the session, so an old name cannot keep filtering.
                    if (queryComparator == FilterQueryComparatorsEnum.None)
                    {
                        tbxUserFilter.Text = string.Empty;
                        Session["PartnerFilterUserName"] = String.Empty;
                    }
                    else
                    {
                        Session["PartnerFilterUserName"] = tbxUserFilter.Text;
                    }

                    // If user is super admin then get all partners records, otherwise limit to the current partner
                    bool includeAllRecords = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser);
                    // Super admins query the partner chosen in the filter, with all partners
                    // allowed; every other user is limited to their own partner.
                    Int32 useThisPartner = (includeAllRecords == false) ? m_ospSession.PartnerId : _partnerId;

                    String auditQuery = String.Empty;
                    // auditQuery is passed by ref and receives the query text, which is stored in
                    // the session below together with the date range.
                    DataSet ds = WebUtil.BuildPartnerUserAuditGridEx(dbConn,
                                                                     ref auditQuery,
                                                                     useThisPartner,
                                                                     _auditType,
                                                                     _auditAction,
                                                                     _severity,
                                                                     _startDate,
                                                                     _endDate,
                                                                     isAuditGrid: true,
                                                                     showAllPartnersFlag: includeAllRecords,
                                                                     showArchivedLog: false,
                                                                     maxRecords: maximumAuditRecords,
                                                                     queryComparator,
                                                                     userName: tbxUserFilter.Text,
                                                                     resetGridPageToFirstPage: filterComparatorChange,
                                                                     page: this,
                                                                     apiKeyFilter: _apiKeyFilter,
                                                                     ipAddressFilter: _ipAddressFilter,
                                                                     authStatusFilter: _auditStatus,
                                                                     includeSsoIdentity: _includeSsoIdentity);
                    // Only the first table of the returned data set is bound.
                    Grid1.DataSource = ds.Tables[0];
                    Grid1.DataBind();

                    Int32 recCount = ds.Tables[0].Rows.Count;
                    // A maximum of 0 never shows this message. Otherwise, reaching the cap shows a
                    // yellow notice with %1 replaced by the cap; for example, a cap of 5000 and
                    // 5000 rows shows it with 5000.
                    if ((maximumAuditRecords != 0) &&
                        (recCount >= maximumAuditRecords))
                    {
                        // 
                        // Display a message indicating that all records are not shown
                        //
                        DisplayFormErrorMsg(
                            GetSystemMessage("frmTitleAudit_aspxMsgMaxItemDisplayed").
                            Replace("%1", maximumAuditRecords.ToString()), Color.Yellow, phErrorMsgBoxLocal);
                    }

                    Session["AuditQuery"] = auditQuery;
                    Session["AuditQueryStartDate"] = _startDate;
                    Session["AuditQueryEndDate"] = _endDate;

                    // Reset the current page if saved from a delete operation
                    if (Session["AuditLogCurrentPage"] != null)
                    {
                        // The page saved by DeleteItems is restored once and then cleared, so
                        // later rebuilds do not jump back to it.
                        Grid1.CurrentPage = (int)Session["AuditLogCurrentPage"];
                        WebUtil.AdjustSavedPageSize(Grid1);
                        Session["AuditLogCurrentPage"] = null;
                    }
                }
                else
                {
                    // A failed connect shows the connection's last error instead of the grid.
                    DisplayFormErrorMsg(dbConn.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                }

            }

            catch (Exception buildGridException)
            {
                // Exceptions are shown on the form and not rethrown.
                DisplayFormErrorMsg(buildGridException.Message, Color.Red, phErrorMsgBoxLocal);
            }

            finally
            {
                dbConn.CloseConnection();
            }
        }

        #endregion UI Builder methods

        #region Action Methods

        private void DeleteAllItems()
        {
            Connection dbConn = new Connection();

            try
            {
                if (dbConn.Connect())
                {
                    dbConn.OpenConnection();

                    // Builds the statement that applies to every audit entry of _partnerId and
                    // runs it with a 60 passed as its limit.
                    String query = WebUtil.CreatePartnerUserAuditArchiveAllQuery(_partnerId);
                    Util.ExecSql(dbConn, query, 60);

                    // The success toast is queued before the audit record is written; an exception
                    // from that write still reaches the catch below.
                    AddToastSuccessMessage(this.Page, this.GetType(), GetSystemMessage("AuditDeleteSucceeded"));
                    // Record the dlete operation in the audit log
                    WriteModifiedObjectAuditRecord(dbConn, _partnerId, AuditResultCode.Success, AuditSeverity.Informational, AuditObjectType.AuditLog, AuditObjectAction.Delete, "(entire log)", String.Empty, null);
                }
                else
                {
                    DisplayFormErrorMsg(dbConn.GetLastError(), Color.Red);
                }
            }
            catch (Exception deleteAllItemsException)
            {
                DisplayFormErrorMsg(deleteAllItemsException.Message, Color.Red);
            }
            finally
            {
                dbConn.CloseConnection();
            }
        }

        private void DeleteItems()
        {
            // With nothing checked, an error toast is shown and no dialog opens.
            if (Grid1.CheckedItems.Length == 0)
            {
                String noneChecked = GetSystemMessage("frmTitleAudit_aspxMsgNoItemsChecked");
                AddToastErrorMessage(this.Page, this.GetType(), noneChecked);
                return;
            }

            // Build a list of selected items to delete
            ArrayList checkedList = new ArrayList();
            foreach (GridItem item in Grid1.CheckedItems)
            {
                // Each grid item's key is converted to an int audit id.
                Int32 id = (item.Key).ToString().ToInt32();

                checkedList.Add(id);
            }

            //delete all checked items, the user has click Ok, showning confirmation dialog then
            if (checkedList.Count == 0)
            {
                return;
            }

            //save the session variables before showing the dialog
            Session["AuditLogCurrentPage"] = Grid1.CurrentPage;
            // The confirm button arrives in a later request, so the ids and the current grid page
            // are kept in the session; btnConfirm_Click uses the ids, and BuildGrid uses the page.
            Session["DeleteAuditIds"] = checkedList;

            lblMessage.Text = GetSystemMessage("AuditDeleteConfirmationMessage");
            // Shows the confirmation dialog on this response; nothing is deleted yet.
            Dialog1.InitialState = DialogState.Visible;
        }
        #endregion Action Methods

        #region Support Methods

        /// <summary>
        /// Called only for super admins; it fills the partner dropdown with an "all" item and
        /// preselects _partnerId.
        /// </summary>
        private void LoadPartners()
        {
            Connection dbConn = new Connection();

            try
            {

                if (dbConn.Connect())
                {
                    // Get partner list

                    dbConn.OpenConnection();

                    // Needs an open connection, which this method opens and then closes in the
                    // finally block.
                    SyleLioControlUtility.PopulatePartner(dbConn, ddlClient, _partnerId, includeAllItem: true);
                }
                else
                {
                    DisplayFormErrorMsg(dbConn.GetLastError(), Color.Red, phErrorMsgBoxLocal);

                }
            }
            catch (Exception loadPartnerEx)
            {
                DisplayFormErrorMsg(loadPartnerEx.Message, Color.Red, phErrorMsgBoxLocal);
            }
            finally
            {
                dbConn.CloseConnection();
            }

        }

        // ---------------------------------------------------------
        // Method: UpdateComparatorTextBox
        //
        // Update the selected value of comparator filter in session
        // for future reference after page refresh and update
        // the user name filter text box visibility
        //
        // Parameters :
        //
        // partnerUserComaparator : The comparator value that is 
        // subsequently updated in the session
        //
        // ---------------------------------------------------------
        private void UpdateComparatorTextBox(String partnerUserComparator)
        {
            // The text box and its button are shown only when a comparator other than None is
            // chosen.
            Int32 userComparator = StringExtensions.ConvertIdToInt32(partnerUserComparator);

            tbxUserFilter.Visible = userComparator != ((int)FilterQueryComparatorsEnum.None);
            btnFilterUsers.Visible = userComparator != ((int)FilterQueryComparatorsEnum.None);

            // The saved comparator is what Page_Load reads back on the next first load.
            Session["AuditPartnerFilterUserNameCmp"] = partnerUserComparator;
        }//UpdateComparatorTextBox

        // -------------------------------------------------------------
        // Method: ddlApiKey_SelectedIndexChanged
        //
        // Event handler for API Key filter change.
        // Update the filter and builds the grid.
        // -------------------------------------------------------------
        protected void ddlApiKey_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The value is the key name, an empty string for "(Any)" or "__NULL__" for "(Admin
            // Portal)", which stands for entries with no API key.
            _apiKeyFilter = ddlApiKey.SelectedValue;
            Session["AuditFilterApiKey"] = _apiKeyFilter;
            BuildGrid();
        }

        // -------------------------------------------------------------
        // Method: ddlIpAddress_SelectedIndexChanged
        //
        // Event handler for IP Address filter change.
        // Update the filter and builds the grid.
        // -------------------------------------------------------------
        protected void ddlIpAddress_SelectedIndexChanged(object sender, EventArgs e)
        {
            // An empty value means "(Any)"; any other value is one of the addresses listed from
            // the audit data.
            _ipAddressFilter = ddlIpAddress.SelectedValue;
            Session["AuditFilterIpAddress"] = _ipAddressFilter;
            BuildGrid();
        }

        // -------------------------------------------------------------
        // Method: cbIncludeSsoIdentity_CheckedChanged
        //
        // Event handler for SSO Identity checkbox change.
        // Show/hide the SSO Identity column based on checkbox state.
        // -------------------------------------------------------------
        protected void cbIncludeSsoIdentity_CheckedChanged(object sender, EventArgs e)
        {
            // Keeps the field, the session and column 4's visibility in step, then re-queries so
            // the SSO data matches the column.
            _includeSsoIdentity = cbIncludeSsoIdentity.Checked;
            Session["AuditFilterIncludeSsoIdentity"] = _includeSsoIdentity;
            Grid1.Columns[4].Visible = _includeSsoIdentity;
            BuildGrid();
        }

        // -------------------------------------------------------------
        // Method: PopulateFilterDropdowns
        //
        // Populate API Key and IP Address dropdown filters with
        // distinct values from the partner_user_audit table.
        // -------------------------------------------------------------
        private void PopulateFilterDropdowns()
        {
            // If the connect fails, the method returns without touching the dropdowns, and the
            // finally block still closes and disposes the connection.
            Connection dbConn = new Connection();

            try
            {
                if (dbConn.Connect() == false)
                    return;

                dbConn.OpenConnection();
                var audit = new InterfacePartnerUserAudit();
                // Uses the same partner rule as BuildGrid: super admins see values for the
                // filtered partner, and all other users see values for their own partner.
                int partnerId = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) ? _partnerId : m_ospSession.PartnerId;

                // API Key filter
                List<string> apiKeyNames = audit.GetDistinctApiKeyNames(dbConn, partnerId);
                ddlApiKey.Items.Clear();
                // The fixed items come first, so index 0 is always "(Any)", which the reset
                // handler relies on.
                ddlApiKey.Items.Add(new ListItem("(Any)", ""));
                ddlApiKey.Items.Add(new ListItem("(Admin Portal)", "__NULL__"));  // Special value for IS NULL check
                foreach (string name in apiKeyNames)
                {
                    ddlApiKey.Items.Add(new ListItem(name, name));
                }

                // DropDownList throws when it is given a value that is not in its items, so a
                // saved key that is no longer listed ends in the catch below.
                ddlApiKey.SelectedValue = _apiKeyFilter;

                // IP Address filter
                List<string> ipAddresses = audit.GetDistinctIpAddresses(dbConn, partnerId);
                ddlIpAddress.Items.Clear();
                ddlIpAddress.Items.Add(new ListItem("(Any)", ""));
                foreach (string ip in ipAddresses)
                {
                    ddlIpAddress.Items.Add(new ListItem(ip, ip));
                }

                // Preselects the saved address; an empty filter selects "(Any)".
                ddlIpAddress.SelectedValue = _ipAddressFilter;
            }
            catch (Exception ex)
            {
                // Errors are shown on the form and the page goes on, with the dropdowns left as
                // far as they were filled.
                DisplayFormErrorMsg("Error loading filter options: " + ex.Message, Color.Red, phErrorMsgBoxLocal);
            }
            finally
            {
                dbConn.CloseConnection();
                // This is the only method here that also disposes the connection after closing it.
                dbConn.Dispose();
            }
        }

        #endregion Support Methods
    }//public partial class AuditList
}
