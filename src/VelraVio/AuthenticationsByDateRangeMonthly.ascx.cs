/*
 * Renders the monthly authentications tile for a chosen date range, gated by a session flag.
 * Page_Load fills captions, limits both date pickers to the last 90 days and defaults an unset
 * range to that whole window. It fills the chart-type dropdown once and loads data only when
 * ValidateDates accepts the pair. Picked days become whole-day bounds converted with the session
 * time zone, and the base class fetches the data set. The result is serialized into a hidden field
 * that client script draws as a bar chart, or a no-data message is shown when charts are disabled.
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
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models.DashboardItem;

namespace VelraVio
{
    public class AuthenticationsByDateRangeMonthly : DashboardUserControl
    {
        protected HtmlGenericControl divAuthenticationsByDateRangeMonthlyUserControl;
        protected HtmlInputHidden hfAuthenticationsByDateRangeMonthlyChart;
        protected HtmlGenericControl lblChartHeader;
        protected DropDownList ddlAuthenticationsByDateRangeMonthlyChartType;
        protected Label lblStartDate;
        protected EO.Web.DatePicker dtPickerStart;
        protected Label lblEndDate;
        protected EO.Web.DatePicker dtPickerEnd;
        protected PlaceHolder phErrorMsgBoxLocal;
        protected HtmlGenericControl divNoDataFound;
        protected HtmlGenericControl lblNoDataFound;
        protected HtmlGenericControl divAuthenticationsByDateRangeMonthlyChart;

        private DashboardItem _dashboardItem => DashboardItem.AuthenticationsByDateRangeMonthly;

        public override DashboardChartType SelectedDashboardChartType => DashboardChartType.Find(ddlAuthenticationsByDateRangeMonthlyChartType.SelectedValue.ToInt32());

        protected void Page_Load(object sender, EventArgs e)
        {
            // A missing session entry counts as false and hides the tile.
            var displayAuthentication = Session["DisplayAuthenticationsByDateRangeMonthly"] != null && Convert.ToBoolean(Session["DisplayAuthenticationsByDateRangeMonthly"]);

            if (!displayAuthentication)
            {
                divAuthenticationsByDateRangeMonthlyUserControl.Visible = false;

                return;
            }

            PartnerId = Session["FilterPartnerId"].ToInt32();
            TimeZone = Session["TimeZone"].ToString();

            lblChartHeader.InnerText = GetSystemMessage("DashboardItemAuthenticationsByDateRangeMonthlyTitle");
            lblNoDataFound.InnerText = GetSystemMessage("DashboardLabelNoDataFound");

            lblStartDate.Text = GetSystemMessage("GEN_LabelAuditStartDate");
            lblEndDate.Text = GetSystemMessage("GEN_LabelAuditEndDate");

            // The same window bounds both pickers, from 90 days before now up to now.
            var startDate = DateTime.Now.AddDays(-90);
            var endDate = DateTime.Now;

            dtPickerStart.MinValidDate = startDate;
            dtPickerStart.MaxValidDate = endDate;

            dtPickerEnd.MinValidDate = startDate;
            dtPickerEnd.MaxValidDate = endDate;

            // Unset pickers take the whole window as the default range; a date the user picked
            // earlier is kept on postbacks.
            if (dtPickerStart.SelectedDate == DateTime.MinValue)
            {
                dtPickerStart.SelectedDate = startDate;
            }

            if (dtPickerEnd.SelectedDate == DateTime.MinValue)
            {
                dtPickerEnd.SelectedDate = endDate;
            }

            // Filled before validation so the dropdown has its items even when an invalid range
            // ends Page_Load early.
            PopulateChartType();

            // A rejected pair ends Page_Load before any data is fetched and before the container
            // is made visible.
            if (!ValidateDates(dtPickerStart.SelectedDate, dtPickerEnd.SelectedDate, phErrorMsgBoxLocal))
            {
                return;
            }

            // Passing IsPostBack requests a redraw on every postback but not on the first request.
            LoadDashboardItem(GetStartDate(), GetEndDate(), IsPostBack);

            divAuthenticationsByDateRangeMonthlyUserControl.Visible = true;
        }

        /// <summary>
        /// Runs after Page_Load, which has already loaded with the new selection when the dates
        /// were valid; this call forces the redraw.
        /// </summary>
        protected void ddlAuthenticationsByDateRangeMonthlyChartType_SelectedIndexChanged(object sender, EventArgs e)
        {
            LoadDashboardItem(GetStartDate(), GetEndDate(), true);
        }

        /// <summary>
        /// Closes the range at 23:59:59.999 of the end picker's day, so that day counts in full
        /// before the time zone conversion.
        /// </summary>
        private DateTime GetEndDate()
        {
            return new DateTime(dtPickerEnd.SelectedDate.Year, dtPickerEnd.SelectedDate.Month, dtPickerEnd.SelectedDate.Day, 23, 59, 59, 999).ConvertLocalTimeToServerTime(TimeZone);
        }

        /// <summary>
        /// Opens the range at midnight of the start picker's day, pairing with GetEndDate to span
        /// whole days.
        /// </summary>
        private DateTime GetStartDate()
        {
            return new DateTime(dtPickerStart.SelectedDate.Year, dtPickerStart.SelectedDate.Month, dtPickerStart.SelectedDate.Day, 0, 0, 0, 0).ConvertLocalTimeToServerTime(TimeZone);
        }

        private void LoadDashboardItem(DateTime startDate, DateTime endDate, bool redrawChart = false)
        {
            var dataSet = GetDashboardItemDataSet(_dashboardItem, startDate, endDate);

            if (dataSet == null)
            {
                return;
            }

            // This tile has no label view, so disabled charts show the no-data-available text and
            // skip the redraw.
            if (!WebUtil.ChartsEnabled())
            {
                lblNoDataFound.InnerText = GetSystemMessage("DashboardLabelNoDataAvailable");
                divNoDataFound.Visible = true;
                return;
            }

            var chartType = DashboardChartType.Find(ddlAuthenticationsByDateRangeMonthlyChartType.SelectedValue.ToInt32());

            // The chart item built from the data set supplies both the formatted data and HasData,
            // which picks either the chart container or the no-data message.
            if (chartType == DashboardChartType.Bar || chartType == DashboardChartType.StackedColumn)
            {
                var chartItem = new AuthenticationsByDateRangeMonthlyBarChartItem(dataSet);

                var viewModel = new DashboardItemViewModel
                {
                    ChartType = chartType.Name,
                    ContainerName = divAuthenticationsByDateRangeMonthlyChart.ClientID,
                    Data = chartItem.FormattedData
                };

                hfAuthenticationsByDateRangeMonthlyChart.Value = JsonConvert.SerializeObject(viewModel);
                divAuthenticationsByDateRangeMonthlyChart.Visible = chartItem.HasData;
                divNoDataFound.Visible = !chartItem.HasData;
            }

            if (redrawChart)
            {
                ScriptManager.RegisterStartupScript(this, GetType(), "Chart", "DrawCharts()", true);
            }
        }

        /// <summary>
        /// Skipped once items exist, so a postback keeps the selection. Bar is the only option,
        /// selected from session or "0" on the first fill.
        /// </summary>
        public void PopulateChartType()
        {
            if (ddlAuthenticationsByDateRangeMonthlyChartType.Items.Count > 0)
            {
                return;
            }

            ddlAuthenticationsByDateRangeMonthlyChartType.Items.Clear();

            var chartTypes = new List<DashboardChartType>()
                {
                    DashboardChartType.Bar
                };

            ddlAuthenticationsByDateRangeMonthlyChartType.Items.AddRange(chartTypes.Select(chartType => new ListItem(chartType.Name, chartType.Id.ToString())).ToArray());
            ddlAuthenticationsByDateRangeMonthlyChartType.SelectedValue = Session["AuthenticationsByDateRangeMonthlyChartType"] != null ? Session["AuthenticationsByDateRangeMonthlyChartType"].ToString() : "0";
        }
    }
}
