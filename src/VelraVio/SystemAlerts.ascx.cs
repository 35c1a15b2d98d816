/*
 * Renders a dashboard panel of audit alert counts in three severities (action required, severe,
 * warning), each over this week, last week and this month. Page_Load hides the panel unless a
 * session flag allows it, copies partner and time zone from session and fills localized captions.
 * It then calls PopulateChartType before LoadDashboardItem, so the dropdown has a selection to
 * read. LoadDashboardItem fetches one dataset and either writes the counts into hyperlinks (grid
 * view, or whenever charts are off) or serializes a chart view model into a hidden field for
 * client script. Changing the dropdown reloads the panel and asks the client to redraw.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Newtonsoft.Json;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models.DashboardItem;
using SyleLioClassLib.Utility;
using DashboardItem = SyleLioClassLib.Constants.DashboardItem;
using SyleLioClassLib;

namespace VelraVio
{
    public partial class SystemAlerts : DashboardUserControl
    {
        /// <summary>
        /// Identifies the dataset that GetDashboardItemDataSet returns for this panel;
        /// LoadDashboardItem passes it on every load.
        /// </summary>
        private DashboardItem _dashboardItem => DashboardItem.SystemAlerts;

        #region Private Properties

        /// <summary>
        /// True only when the session holds a user whose admin role appears in the list from
        /// GetAdminRoleApplicationOwnerList. LoadDashboardItem uses it to decide whether the grid
        /// counts become audit-log links or stay plain text.
        /// </summary>
        private bool CanViewAuditLog
        {
            get
            {
                var session = Session[SyleLioClassLib.Models.spSession.SESSION_CONST] as SyleLioClassLib.Models.spSession;
                // A missing session object or missing user yields false instead of an exception,
                // so no links are built.
                if (session?.CurrentUser == null) return false;

                var roleId = SyleLioUserRoleUtility.GetAdminRole(session.CurrentUser);
                var allowedRoles = SyleLioUserRoleUtility.GetAdminRoleApplicationOwnerList();

                return allowedRoles.Contains(roleId);
            }
        }

        #endregion

        /// <summary>
        /// Maps the dropdown's current value to a chart type with DashboardChartType.Find, the same
        /// lookup LoadDashboardItem does.
        /// </summary>
        public override DashboardChartType SelectedDashboardChartType => DashboardChartType.Find(ddlSystemAlertsChartType.SelectedValue.ToInt32());

        #region Page Control Events

        protected void Page_Load(object sender, EventArgs e)
        {
            // An absent session key counts as false, so the panel stays hidden until the flag is
            // set.
            var displaySystemAlerts = Session["DisplaySystemAlerts"] != null ? Convert.ToBoolean(Session["DisplaySystemAlerts"]) : false;
            if (!displaySystemAlerts)
            {
                divSystemAlertsUserControl.Visible = false;
                return;
            }

            // PartnerId and TimeZone must be set before LoadDashboardItem runs; TimeZone drives
            // both the local-time conversion of the grid date ranges and SystemAlertsChartItem.
            PartnerId = Session["FilterPartnerId"].ToInt32();
            TimeZone = Session["TimeZone"].ToString();

            lblChartHeader.InnerText = GetSystemMessage("frmTitleHome_aspxLabelCol3");
            lblNoDataFound.InnerText = GetSystemMessage("DashboardLabelNoDataFound");

            lblThisWeek.Text = GetSystemMessage("DashboardLabelThisWeek");
            lblLastWeek.Text = GetSystemMessage("DashboardLabelLastWeek");
            lblThisMonth.Text = GetSystemMessage("DashboardLabelThisMonth");

            // Each severity caption is used twice per period, as the icon tooltip and as the
            // description label text.
            imgSevereItemsThisWeek.ToolTip = GetSystemMessage("GEN_LabelAuditSeveritySevere");
            imgSevereItemsLastWeek.ToolTip = GetSystemMessage("GEN_LabelAuditSeveritySevere");
            imgSevereItemsThisMonth.ToolTip = GetSystemMessage("GEN_LabelAuditSeveritySevere");

            lblDescSevereItemsThisWeek.Text = GetSystemMessage("GEN_LabelAuditSeveritySevere");
            lblDescSevereItemsLastWeek.Text = GetSystemMessage("GEN_LabelAuditSeveritySevere");
            lblDescSevereItemsThisMonth.Text = GetSystemMessage("GEN_LabelAuditSeveritySevere");

            imgActionRequiredThisWeek.ToolTip = GetSystemMessage("GEN_LabelAuditSeverityActionRequired");
            imgActionRequiredLastWeek.ToolTip = GetSystemMessage("GEN_LabelAuditSeverityActionRequired");
            imgActionRequiredThisMonth.ToolTip = GetSystemMessage("GEN_LabelAuditSeverityActionRequired");

            lblDescActionRequiredThisWeek.Text = GetSystemMessage("GEN_LabelAuditSeverityActionRequired");
            lblDescActionRequiredLastWeek.Text = GetSystemMessage("GEN_LabelAuditSeverityActionRequired");
            lblDescActionRequiredThisMonth.Text = GetSystemMessage("GEN_LabelAuditSeverityActionRequired");

            imgWarningThisWeek.ToolTip = GetSystemMessage("GEN_LabelAuditSeverityWarning");
            imgWarningLastWeek.ToolTip = GetSystemMessage("GEN_LabelAuditSeverityWarning");
            imgWarningThisMonth.ToolTip = GetSystemMessage("GEN_LabelAuditSeverityWarning");

            lblDescWarningThisWeek.Text = GetSystemMessage("GEN_LabelAuditSeverityWarning");
            lblDescWarningLastWeek.Text = GetSystemMessage("GEN_LabelAuditSeverityWarning");
            lblDescWarningThisMonth.Text = GetSystemMessage("GEN_LabelAuditSeverityWarning");

            // PopulateChartType must run first, because LoadDashboardItem reads the dropdown's
            // SelectedValue, which only exists once the items are filled.
            PopulateChartType();
            LoadDashboardItem();
            divSystemAlertsUserControl.Visible = true;
        }

        /// <summary>
        /// On postback this reloads with redrawChart true, so client DrawCharts runs against the
        /// new data in the hidden field.
        /// </summary>
        protected void ddlSystemAlertsChartType_SelectedIndexChanged(object sender, EventArgs e)
        {
            LoadDashboardItem(true);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the panel from one dataset. The grid branch also runs whenever charts are
        /// disabled and then returns early. A Bar or StackedColumn choice builds chart JSON
        /// instead. Any other chart type changes nothing, so visibility stays as it was.
        /// </summary>
        private void LoadDashboardItem(bool redrawChart = false)
        {
            var ds = GetDashboardItemDataSet(_dashboardItem);
            // With no dataset, every container keeps its current visibility and no redraw script
            // is registered.
            if (ds == null) return;

            var chartType = DashboardChartType.Find(ddlSystemAlertsChartType.SelectedValue.ToInt32());
            if (chartType == DashboardChartType.Grid || !WebUtil.ChartsEnabled())
            {
                // Period bounds are computed on server time and then shifted into the user's
                // TimeZone, so the audit links filter on local times. lastMonday holds whatever
                // GetStartOfMonthDate returns.
                var lastSundayOfThisWeek = DateTimeExtensions.GetStartOfWeekDate();
                var lastMonday = DateTimeExtensions.GetStartOfMonthDate();
                lastSundayOfThisWeek = lastSundayOfThisWeek.ConvertServerTimeToLocalTime(TimeZone);
                lastMonday = lastMonday.ConvertServerTimeToLocalTime(TimeZone);
                var now = DateTime.Now.ConvertServerTimeToLocalTime(TimeZone);

                // The first table must have at least one row; all nine counts are read by column
                // name from that single row.
                var dr = ds.Tables[0].Rows[0];

                var showLinks = CanViewAuditLog;

                hlActionRequiredThisWeek.Text = dr["ActionRequiredThisWeekCount"].ToString();
                hlActionRequiredLastWeek.Text = dr["ActionRequiredLastWeekCount"].ToString();
                hlActionRequiredThisMonth.Text = dr["ActionRequiredThisMonthCount"].ToString();

                hlSevereItemsThisWeek.Text = dr["SevereThisWeekCount"].ToString();
                hlSevereItemsLastWeek.Text = dr["SevereLastWeekCount"].ToString();
                hlSevereItemsThisMonth.Text = dr["SevereThisMonthCount"].ToString();

                hlWarningThisWeek.Text = dr["WarningThisWeekCount"].ToString();
                hlWarningLastWeek.Text = dr["WarningLastWeekCount"].ToString();
                hlWarningThisMonth.Text = dr["WarningThisMonthCount"].ToString();

                if (showLinks)
                {
                    hlActionRequiredThisWeek.NavigateUrl = SystemAlertsChartItem.AuditUrl(dr["ActionRequiredThisWeekCount"], AuditSeverity.ActionRequired, lastSundayOfThisWeek, now);
                    // Last week ends the day before this week starts. If this week starts on day
                    // 14 of a month, the link covers day 7 through day 13. This-week and
                    // this-month links run up to now.
                    hlActionRequiredLastWeek.NavigateUrl = SystemAlertsChartItem.AuditUrl(dr["ActionRequiredLastWeekCount"], AuditSeverity.ActionRequired, lastSundayOfThisWeek.AddDays(-7), lastSundayOfThisWeek.AddDays(-1));
                    hlActionRequiredThisMonth.NavigateUrl = SystemAlertsChartItem.AuditUrl(dr["ActionRequiredThisMonthCount"], AuditSeverity.ActionRequired, lastMonday, now);

                    hlSevereItemsThisWeek.NavigateUrl = SystemAlertsChartItem.AuditUrl(dr["SevereThisWeekCount"], AuditSeverity.Severe, lastSundayOfThisWeek, now);
                    hlSevereItemsLastWeek.NavigateUrl = SystemAlertsChartItem.AuditUrl(dr["SevereLastWeekCount"], AuditSeverity.Severe, lastSundayOfThisWeek.AddDays(-7), lastSundayOfThisWeek.AddDays(-1));
                    hlSevereItemsThisMonth.NavigateUrl = SystemAlertsChartItem.AuditUrl(dr["SevereThisMonthCount"], AuditSeverity.Severe, lastMonday, now);

                    hlWarningThisWeek.NavigateUrl = SystemAlertsChartItem.AuditUrl(dr["WarningThisWeekCount"], AuditSeverity.Warning, lastSundayOfThisWeek, now);
                    hlWarningLastWeek.NavigateUrl = SystemAlertsChartItem.AuditUrl(dr["WarningLastWeekCount"], AuditSeverity.Warning, lastSundayOfThisWeek.AddDays(-7), lastSundayOfThisWeek.AddDays(-1));
                    hlWarningThisMonth.NavigateUrl = SystemAlertsChartItem.AuditUrl(dr["WarningThisMonthCount"], AuditSeverity.Warning, lastMonday, now);
                }

                // The classic grid replaces the chart container; divNoDataFound is left untouched
                // in this branch.
                divSystemAlertsChart.Visible = false;
                divSystemAlertsClassic.Visible = true;
                // With charts disabled there is nothing to redraw, so the startup script is
                // skipped even on a dropdown postback.
                if (!WebUtil.ChartsEnabled())
                {
                    return;
                }
            }
            else if (chartType == DashboardChartType.Bar || chartType == DashboardChartType.StackedColumn)
            {
                // SystemAlertsChartItem shapes the dataset for charting with the same TimeZone.
                // Its FormattedData must actually be a List<List<object>>, or the cast below
                // throws InvalidCastException.
                var chartItem = new SystemAlertsChartItem(ds, TimeZone);

                var chartViewModel = new DashboardItemViewModel
                                     {
                                         ChartType = chartType.Name,
                                         ContainerName = divSystemAlertsChart.ClientID,
                                         Data = (List<List<object>>)chartItem.FormattedData
                                     };

                // The JSON goes into a hidden field so client script can find the target container
                // by its ClientID and draw into it.
                hfSystemAlertsChart.Value = JsonConvert.SerializeObject(chartViewModel);

                divSystemAlertsClassic.Visible = false;
                // HasData decides which one shows: either the chart or the no-data message, never
                // both.
                divSystemAlertsChart.Visible = chartItem.HasData;
                divNoDataFound.Visible = !chartItem.HasData;
            }

            // Registered under the key Chart for this control type, so DrawCharts is emitted once
            // and runs when the response loads in the browser.
            if (redrawChart) ScriptManager.RegisterStartupScript(this, GetType(), "Chart", "DrawCharts()", true);
        }

        public void PopulateChartType()
        {
            // Only an empty list is filled. Items and the user's choice therefore carry over on
            // later requests, and the session default applies only on the first fill.
            if (ddlSystemAlertsChartType.Items.Count > 0) return;

            ddlSystemAlertsChartType.Items.Clear();

            // Item values are the chart type Ids as strings, which is what DashboardChartType.Find
            // later receives after ToInt32.
            var charts = new List<DashboardChartType> { DashboardChartType.Grid, DashboardChartType.Bar };
            ddlSystemAlertsChartType.Items.AddRange(charts.Select(chartType => new ListItem(chartType.Name, chartType.Id.ToString())).ToArray());

            // The stored choice, or the string 0 when none is stored, must match one of the Ids
            // just added, because DropDownList rejects a SelectedValue that is not among its
            // items.
            ddlSystemAlertsChartType.SelectedValue = Session["SystemAlertsChartType"] != null ? Session["SystemAlertsChartType"].ToString() : "0";
        }

        #endregion
    }
}
