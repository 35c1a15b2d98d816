/*
 * Renders the daily authentications tile for a date range the user picks, when the session flag
 * allows it. Page_Load fills captions, limits both date pickers to the last 90 days and defaults
 * an unset range to the last 7 days through today. It then validates the pair, fills the
 * chart-type dropdown once and loads data. The picked days are widened to whole days and passed
 * through ConvertLocalTimeToServerTime with the session time zone before the base class fetches
 * the data set. The result is serialized into a hidden field for the client to draw a bar chart,
 * or a no-data message is shown when charts are disabled.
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
    public class AuthenticationsByDateRangeDaily : DashboardUserControl
    {
        protected HtmlGenericControl divAuthenticationsByDateRangeDailyUserControl;
        protected HtmlInputHidden hfAuthenticationsByDateRangeDailyChart;
        protected HtmlGenericControl lblChartHeader;
        protected DropDownList ddlAuthenticationsByDateRangeDailyChartType;
        protected Label lblStartDate;
        protected EO.Web.DatePicker dtPickerStart;
        protected Label lblEndDate;
        protected EO.Web.DatePicker dtPickerEnd;
        protected PlaceHolder phErrorMsgBoxLocal;
        protected HtmlGenericControl divNoDataFound;
        protected HtmlGenericControl lblNoDataFound;
        protected HtmlGenericControl divAuthenticationsByDateRangeDailyChart;

        private DashboardItem _dashboardItem => DashboardItem.AuthenticationsByDateRangeDaily;

        public override DashboardChartType SelectedDashboardChartType => DashboardChartType.Find(ddlAuthenticationsByDateRangeDailyChartType.SelectedValue.ToInt32());

        protected void Page_Load(object sender, EventArgs e)
        {
            // A missing session entry counts as false, which hides the whole tile and skips
            // loading.
            var displayAuthentication = Session["DisplayAuthenticationsByDateRangeDaily"] != null && Convert.ToBoolean(Session["DisplayAuthenticationsByDateRangeDaily"]);

            if (!displayAuthentication)
            {
                divAuthenticationsByDateRangeDailyUserControl.Visible = false;

                return;
            }

            PartnerId = Session["FilterPartnerId"].ToInt32();
            TimeZone = Session["TimeZone"].ToString();

            lblChartHeader.InnerText = GetSystemMessage("DashboardItemAuthenticationsByDateRangeDailyTitle");
            lblNoDataFound.InnerText = GetSystemMessage("DashboardLabelNoDataFound");

            lblStartDate.Text = GetSystemMessage("GEN_LabelAuditStartDate");
            lblEndDate.Text = GetSystemMessage("GEN_LabelAuditEndDate");

            // Both pickers share the same window, from 90 days before now up to now, so neither
            // end can be picked outside it.
            var startDate = DateTime.Now.AddDays(-90);
            var endDate = DateTime.Now;

            dtPickerStart.MinValidDate = startDate;
            dtPickerStart.MaxValidDate = endDate;

            dtPickerEnd.MinValidDate = startDate;
            dtPickerEnd.MaxValidDate = endDate;

            // MinValue means no date is selected yet, as on the first request; a date the user
            // picked survives postbacks and is not overwritten.
            if (dtPickerStart.SelectedDate == DateTime.MinValue)
            {
                dtPickerStart.SelectedDate = DateTime.Now.AddDays(-7);
            }

            if (dtPickerEnd.SelectedDate == DateTime.MinValue)
            {
                dtPickerEnd.SelectedDate = endDate;
            }

            // phErrorMsgBoxLocal is handed over as the place for any message about the picked
            // pair.
            ValidateDates(dtPickerStart.SelectedDate, dtPickerEnd.SelectedDate, phErrorMsgBoxLocal);
            PopulateChartType();
            // Using IsPostBack as the redraw flag means the first request registers no DrawCharts
            // script, while every postback, including date changes, does.
            LoadDashboardItem(GetStartDate(), GetEndDate(), IsPostBack);

            divAuthenticationsByDateRangeDailyUserControl.Visible = true;
        }

        /// <summary>
        /// Page_Load has already reloaded with the new choice by the time this change event runs;
        /// registering again under the same key adds no second DrawCharts call.
        /// </summary>
        protected void ddlAuthenticationsByDateRangeDailyChartType_SelectedIndexChanged(object sender, EventArgs e)
        {
            LoadDashboardItem(GetStartDate(), GetEndDate(), true);
        }

        /// <summary>
        /// Takes the end picker's calendar day at 23:59:59.999, so the whole last day is included;
        /// the range closes one millisecond before the next midnight.
        /// </summary>
        private DateTime GetEndDate()
        {
            return new DateTime(dtPickerEnd.SelectedDate.Year, dtPickerEnd.SelectedDate.Month, dtPickerEnd.SelectedDate.Day, 23, 59, 59, 999).ConvertLocalTimeToServerTime(TimeZone);
        }

        /// <summary>
        /// Starts at 00:00:00.000 of the start picker's day, pairing with GetEndDate to cover whole
        /// days.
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

            // With charts disabled this tile has no label view, so it swaps in the
            // no-data-available text and stops before any chart or redraw work.
            if (!WebUtil.ChartsEnabled())
            {
                lblNoDataFound.InnerText = GetSystemMessage("DashboardLabelNoDataAvailable");
                divNoDataFound.Visible = true;
                return;
            }

            var chartType = DashboardChartType.Find(ddlAuthenticationsByDateRangeDailyChartType.SelectedValue.ToInt32());

            // HasData decides whether the chart container or the no-data message is visible.
            if (chartType == DashboardChartType.Bar || chartType == DashboardChartType.StackedColumn)
            {
                var chartItem = new AuthenticationsByDateRangeDailyBarChartItem(dataSet);

                var viewModel = new DashboardItemViewModel
                {
                    ChartType = chartType.Name,
                    ContainerName = divAuthenticationsByDateRangeDailyChart.ClientID,
                    Data = chartItem.FormattedData
                };

                hfAuthenticationsByDateRangeDailyChart.Value = JsonConvert.SerializeObject(viewModel);
                divAuthenticationsByDateRangeDailyChart.Visible = chartItem.HasData;
                divNoDataFound.Visible = !chartItem.HasData;
            }

            if (redrawChart)
            {
                ScriptManager.RegisterStartupScript(this, GetType(), "Chart", "DrawCharts()", true);
            }
        }

        /// <summary>
        /// Filled only while empty, so a postback keeps the selection. Bar is the only choice, and
        /// a stored session value or "0" is selected on the first fill.
        /// </summary>
        public void PopulateChartType()
        {
            if (ddlAuthenticationsByDateRangeDailyChartType.Items.Count > 0)
            {
                return;
            }

            ddlAuthenticationsByDateRangeDailyChartType.Items.Clear();

            var chartTypes = new List<DashboardChartType>()
                {
                    DashboardChartType.Bar
                };

            ddlAuthenticationsByDateRangeDailyChartType.Items.AddRange(chartTypes.Select(chartType => new ListItem(chartType.Name, chartType.Id.ToString())).ToArray());
            ddlAuthenticationsByDateRangeDailyChartType.SelectedValue = Session["AuthenticationsByDateRangeDailyChartType"] != null ? Session["AuthenticationsByDateRangeDailyChartType"].ToString() : "0";
        }
    }
}
