/*
 * Renders a weekly authentications chart for a chosen date range, shown only when its session flag
 * is set. Unlike the API key and IP chart, Page_Load runs the full sequence on every request: it
 * reads partner and time zone from Session, sets picker limits and defaults, builds the chart type
 * list, validates the dates and loads the data, asking for a client redraw on postbacks.
 * LoadDashboardItem fetches the data set through the base class and serializes a chart view model
 * into a hidden field for the DrawCharts() script.
 */
using EO.Web;
using Newtonsoft.Json;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models.DashboardItem;
using SyleLioClassLib.Services.Dashboard;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace VelraVio
{
    public class AuthenticationsByDateRangeWeekly : DashboardUserControl
    {
        protected HtmlGenericControl divAuthenticationsByDateRangeWeeklyUserControl;
        protected HtmlInputHidden hfAuthenticationsByDateRangeWeeklyChart;
        protected HtmlGenericControl lblChartHeader;
        protected DropDownList ddlAuthenticationsByDateRangeWeeklyChartType;
        protected Label lblStartDate;
        protected DatePicker dtPickerStart;
        protected Label lblEndDate;
        protected DatePicker dtPickerEnd;
        protected PlaceHolder phErrorMsgBoxLocal;
        protected HtmlGenericControl divNoDataFound;
        protected HtmlGenericControl lblNoDataFound;
        protected HtmlGenericControl divAuthenticationsByDateRangeWeeklyChart;

        private DashboardItem _dashboardItem => DashboardItem.AuthenticationsByDateRangeWeekly;

        public override DashboardChartType SelectedDashboardChartType => DashboardChartType.Find(ddlAuthenticationsByDateRangeWeeklyChartType.SelectedValue.ToInt32());

        protected void Page_Load(object sender, EventArgs e)
        {
            var showAuthenticationsByDateRangeWeeklyChart = Session["DisplayAuthenticationsByDateRangeWeekly"] != null ? Convert.ToBoolean(Session["DisplayAuthenticationsByDateRangeWeekly"]) : false;
            if (!showAuthenticationsByDateRangeWeeklyChart)
            {
                divAuthenticationsByDateRangeWeeklyUserControl.Visible = false;
                return;
            }

            PartnerId = Session["FilterPartnerId"].ToInt32();
            TimeZone = Session["TimeZone"].ToString();
            lblChartHeader.InnerText = GetSystemMessage("DashboardItemAuthenticationsByDateRangeWeeklyTitle");
            lblNoDataFound.InnerText = GetSystemMessage("DashboardLabelNoDataFound");
            lblStartDate.Text = GetSystemMessage("GEN_LabelAuditStartDate");
            lblEndDate.Text = GetSystemMessage("GEN_LabelAuditEndDate");

            // Pickers accept the last 90 days up to now and default to the last 28 days; the
            // limits are recomputed on every request.
            var defaultStartDate = DateTime.Now.AddDays(-90);
            var defaultEndDate = DateTime.Now;

            dtPickerStart.MinValidDate = defaultStartDate;
            dtPickerStart.MaxValidDate = defaultEndDate;
            dtPickerEnd.MinValidDate = defaultStartDate;
            dtPickerEnd.MaxValidDate = defaultEndDate;

            // MinValue marks an unset picker, so a date the user already picked survives the
            // postback.
            if (dtPickerStart.SelectedDate == DateTime.MinValue)
            {
                dtPickerStart.SelectedDate = DateTime.Now.AddDays(-28);
            }

            if (dtPickerEnd.SelectedDate == DateTime.MinValue)
            {
                dtPickerEnd.SelectedDate = defaultEndDate;
            }

            PopulateChartType();

            // On invalid dates the method returns before loading data and before setting the
            // control visible.
            if (!ValidateDates(dtPickerStart.SelectedDate, dtPickerEnd.SelectedDate, phErrorMsgBoxLocal))
            {
                return;
            }

            // IsPostBack is the redraw flag: the initial render registers no DrawCharts() call,
            // while a postback such as a chart type change does.
            LoadDashboardItem(GetStartDate(), GetEndDate(), IsPostBack);
            divAuthenticationsByDateRangeWeeklyUserControl.Visible = true;
        }

        protected void ddlAuthenticationsByDateRangeWeeklyChartType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // When the dates are valid, Page_Load has already loaded the data with the posted
            // selection on this postback; this handler loads again without validating, and because
            // both calls use the key "Chart", DrawCharts() is registered once.
            LoadDashboardItem(GetStartDate(), GetEndDate(), true);
        }

        private DateTime GetEndDate()
        {
            // End of the picked day, 23:59:59.999 in the user's TimeZone, converted to server
            // time; TimeZone must already be set by Page_Load.
            return new DateTime(dtPickerEnd.SelectedDate.Year, dtPickerEnd.SelectedDate.Month, dtPickerEnd.SelectedDate.Day, 23, 59, 59, 999).ConvertLocalTimeToServerTime(TimeZone);
        }

        private DateTime GetStartDate()
        {
            // Midnight of the picked start day, converted to server time in the same way.
            return new DateTime(dtPickerStart.SelectedDate.Year, dtPickerStart.SelectedDate.Month, dtPickerStart.SelectedDate.Day, 00, 00, 00, 000).ConvertLocalTimeToServerTime(TimeZone);
        }

        private void LoadDashboardItem(DateTime startDate, DateTime endDate, bool redrawChart = false)
        {
            var dataSet = GetDashboardItemDataSet(_dashboardItem, startDate, endDate);

            // A null data set, from no matching factory rule, ends the load with no visibility
            // change and no redraw.
            if (dataSet == null)
            {
                return;
            }

            if (!WebUtil.ChartsEnabled())
            {
                lblNoDataFound.InnerText = GetSystemMessage("DashboardLabelNoDataAvailable");
                divNoDataFound.Visible = true;
                return;
            }

            var chartType = DashboardChartType.Find(ddlAuthenticationsByDateRangeWeeklyChartType.SelectedValue.ToInt32());

            // Only Bar and StackedColumn update the hidden field; other types leave it unchanged.
            if (chartType == DashboardChartType.Bar || chartType == DashboardChartType.StackedColumn)
            {
                var barChartItem = new AuthenticationsByDateRangeWeeklyBarChartItem(dataSet);

                var dashboardItemViewModel = new DashboardItemViewModel()
                {
                    ChartType = chartType.Name,
                    ContainerName = divAuthenticationsByDateRangeWeeklyChart.ClientID,
                    Data = (List<List<object>>)barChartItem.FormattedData
                };

                hfAuthenticationsByDateRangeWeeklyChart.Value = JsonConvert.SerializeObject(dashboardItemViewModel);

                // With no data the chart container is hidden and the no-data message shown
                // instead.
                divAuthenticationsByDateRangeWeeklyChart.Visible = barChartItem.HasData;
                divNoDataFound.Visible = !barChartItem.HasData;
            }

            if (redrawChart)
            {
                ScriptManager.RegisterStartupScript(this, GetType(), "Chart", "DrawCharts()", true);
            }
        }

        public void PopulateChartType()
        {
            // This runs on every Page_Load, so the guard keeps an already built list and its
            // selection across postbacks.
            if (ddlAuthenticationsByDateRangeWeeklyChartType.Items.Count > 0)
            {
                return;
            }

            ddlAuthenticationsByDateRangeWeeklyChartType.Items.Clear();

            var _chartTypes = new List<DashboardChartType>()
            {
                DashboardChartType.Bar 
            };

            ddlAuthenticationsByDateRangeWeeklyChartType.Items.AddRange(_chartTypes.Select(chartType => new ListItem(chartType.Name, chartType.Id.ToString())).ToArray());

            // The stored chart type comes from Session, or "0" when none is stored.
            ddlAuthenticationsByDateRangeWeeklyChartType.SelectedValue = Session["AuthenticationsByDateRangeWeeklyChartType"] != null ? Session["AuthenticationsByDateRangeWeeklyChartType"].ToString() : "0";
        }
    }
}
