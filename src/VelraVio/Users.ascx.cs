/*
 * A dashboard user control that shows a partner's user counts, either as a grid of labels or as a
 * chart drawn on the client. On each load it reads a session flag and hides itself when the flag
 * is off. Otherwise it reads the partner id and time zone from session, fills the localized
 * captions, shows the licensed user count, fills the chart type dropdown once, and loads the
 * dataset. Changing the dropdown reloads the data and registers a startup script so the chart is
 * redrawn after the postback. Chart data reaches the browser as JSON in a hidden field.
 */
using SyleLioClassLib.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Models.DashboardItem;

namespace VelraVio
{
    public partial class Users : DashboardUserControl
    {
        #region VARIABLES

        /// <summary>
        /// Fixed key passed to GetDashboardItemDataSet, so this control always loads the Users
        /// dataset.
        /// </summary>
        private DashboardItem _dashboardItem
        {
            get { return DashboardItem.Users; }
        }

        public override DashboardChartType SelectedDashboardChartType
        {
            // Re-reads the dropdown on every access, so after a postback it reflects the new
            // selection.
            get { return DashboardChartType.Find(ddlUsersChartType.SelectedValue.ToInt32()); }
        }

        #endregion

        #region EVENTS

        protected void Page_Load(object sender, EventArgs e)
        {
            // A missing key counts as false, and the control is then hidden without loading any
            // data.
            var displayUsers = Session["DisplayUsers"] != null ? Convert.ToBoolean(Session["DisplayUsers"]) : false;
            if (!displayUsers)
            {
                divUsersUserControl.Visible = false;
                return;
            }

            // These session keys are read only when the control is displayed; a missing TimeZone
            // entry makes ToString throw.
            PartnerId = Session["FilterPartnerId"].ToInt32();
            TimeZone = Session["TimeZone"].ToString();

            lblChartHeader.InnerText = GetSystemMessage("frmTitleHome_aspxLabelCol1");
            lblNoDataFound.InnerText = GetSystemMessage("DashboardLabelNoDataFound");
            lblThisWeek.Text = GetSystemMessage("DashboardLabelThisWeek");
            lblLastWeek.Text = GetSystemMessage("DashboardLabelLastWeek");
            lblThisMonth.Text = GetSystemMessage("DashboardLabelThisMonth");

            lblTotalCount.Text = GetSystemMessage("DashboardLabelTotalUsers");
            lblLicensed.Text = GetSystemMessage("DashboardColumnLicensedUsers");

            // The three new-user captions share one message, and each tooltip copies its caption's
            // text.
            lblDescNewUsersThisWeek.Text = GetSystemMessage("DashboardColumnNewUsers");
            lblDescNewUsersThisWeek.ToolTip = lblDescNewUsersThisWeek.Text;

            lblDescNewUsersLastWeek.Text = GetSystemMessage("DashboardColumnNewUsers");
            lblDescNewUsersLastWeek.ToolTip = lblDescNewUsersLastWeek.Text;

            lblDescNewUsersThisMonth.Text = GetSystemMessage("DashboardColumnNewUsers");
            lblDescNewUsersThisMonth.ToolTip = lblDescNewUsersThisMonth.Text;

            lblDescNewUsersCount.Text = GetSystemMessage("DashboardColumnEnabledUsers");
            lblDescNewUsersCount.ToolTip = lblDescNewUsersCount.Text;

            lblDescDisabledUsersThisWeek.Text = GetSystemMessage("DashboardColumnDisabledUsers");
            lblDescDisabledUsersThisWeek.ToolTip = lblDescDisabledUsersThisWeek.Text;

            lblDescDisabledUsersLastWeek.Text = GetSystemMessage("DashboardColumnDisabledUsers");
            lblDescDisabledUsersLastWeek.ToolTip = lblDescDisabledUsersLastWeek.Text;

            lblDescDisabledUsersThisMonth.Text = GetSystemMessage("DashboardColumnDisabledUsers");
            lblDescDisabledUsersThisMonth.ToolTip = lblDescDisabledUsersThisMonth.Text;

            lblDescDisabledUsersCount.Text = GetSystemMessage("DashboardColumnDisabledUsers");
            lblDescDisabledUsersCount.ToolTip = lblDescDisabledUsersCount.Text;

            // PopulateChartType must run before LoadDashboardItem, because the load reads the
            // dropdown's selected value, which is empty until the list is filled.
            SetLicensedUsers(PartnerId);
            PopulateChartType();
            LoadDashboardItem();

            divUsersUserControl.Visible = true;
        }

        protected void SetLicensedUsers(int partnerId)
        {
            var licensedUsers = SyleLioClassLib.Util.GetCurrentUserLicenseCount(partnerId);
            // A null license count is shown as the literal text "unlimited".
            lblLicensedUsers.Text = (licensedUsers == null) ? "unlimited" : licensedUsers.ToString();
        }

        protected void ddlUsersChartType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Passing true registers the DrawCharts startup script so the client draws the chart
            // again after this postback.
            LoadDashboardItem(true);
        }

        #endregion

        #region FUNCTIONS
        private void LoadDashboardItem(bool redrawChart = false)
        {
            var ds = GetDashboardItemDataSet(_dashboardItem);
            // With no dataset, the labels and panels keep whatever state they already had.
            if (ds == null) return;

            var chartType = DashboardChartType.Find(ddlUsersChartType.SelectedValue.ToInt32());

            // The grid path also runs whenever charts are disabled, whatever the selection. Every
            // value comes from the first row of the first table.
            if (chartType == DashboardChartType.Grid || !WebUtil.ChartsEnabled())
            {
                lblNewUsersThisWeek.Text = ds.Tables[0].Rows[0]["EnabledPartnerUserCountThisWeek"].ToInt32().ToString();
                lblNewUsersLastWeek.Text = ds.Tables[0].Rows[0]["EnabledPartnerUserCountLastWeek"].ToInt32().ToString();
                lblNewUsersThisMonth.Text = ds.Tables[0].Rows[0]["EnabledPartnerUserCountThisMonth"].ToInt32().ToString();
                lblNewUsersCount.Text = ds.Tables[0].Rows[0]["PartnerUserCount"].ToInt32().ToString();
                lblDisabledUsersThisWeek.Text = ds.Tables[0].Rows[0]["DisabledPartnerUserCountThisWeek"].ToInt32().ToString();
                lblDisabledUsersLastWeek.Text = ds.Tables[0].Rows[0]["DisabledPartnerUserCountLastWeek"].ToInt32().ToString();
                lblDisabledUsersThisMonth.Text = ds.Tables[0].Rows[0]["DisabledPartnerUserCountThisMonth"].ToInt32().ToString();
                lblDisabledUsersCount.Text = ds.Tables[0].Rows[0]["DisabledPartnerUserCount"].ToInt32().ToString();
                divUsersChart.Visible = false;
                divUsersClassic.Visible = true;

                // With charts disabled, no redraw script is registered.
                if (!WebUtil.ChartsEnabled()) return;
            }
            else if (chartType == DashboardChartType.Bar || chartType == DashboardChartType.StackedColumn)
            {
                // Any chart type other than Grid, Bar or StackedColumn matches neither branch and
                // leaves the panels unchanged.
                var usersChartItem = new UsersChartItem(ds);
                var model = new DashboardItemViewModel
                {
                    ChartType = chartType.Name,
                    ContainerName = divUsersChart.ClientID,
                    Data = (List<List<object>>)usersChartItem.FormattedData
                };

                // ContainerName carries the chart div's client id, which tells the client script
                // where to draw. If FormattedData is not a List<List<object>>, the cast throws.
                hfUsersChart.Value = JsonConvert.SerializeObject(model);

                divUsersClassic.Visible = false;
                //set content as per availability of data
                divUsersChart.Visible = usersChartItem.HasData;
                // When there is no data, the no-data panel replaces the chart panel.
                divNoDataFound.Visible = !usersChartItem.HasData;
            }

            if (redrawChart)
            {
                // The fixed key "Chart" means the script is added only once per request, even if
                // several calls register it.
                ScriptManager.RegisterStartupScript(this, this.GetType(), "Chart", "DrawCharts()", true);
            }
        }

        public void PopulateChartType()
        {
            // An already filled list, for example one restored on postback, is left alone so the
            // user's selection survives.
            if (ddlUsersChartType.Items.Count > 0) return;

            ddlUsersChartType.Items.Clear();

            var chartTypes = new List<DashboardChartType>
            {
                DashboardChartType.Grid,
                DashboardChartType.Bar
            };

            ddlUsersChartType.Items.AddRange(chartTypes.Select(chartType =>
            {
                return new ListItem(chartType.Name, chartType.Id.ToString());
            }).ToArray());

            // The stored value, or "0", must match an item's Id string; otherwise assigning
            // SelectedValue throws ArgumentOutOfRangeException.
            ddlUsersChartType.SelectedValue = (Session["UsersChartType"] != null) ? Session["UsersChartType"].ToString() : "0";
        }
        #endregion
    }
}
