/*
 * Renders the authentications dashboard tile when the session flag allows it. Page_Load fills
 * localized captions, fills the chart-type dropdown once and loads the item's data set through the
 * base class. LoadDashboardItem then does one of two things: in grid view, or whenever charts are
 * disabled, it writes this-week, last-week and this-month success and failure counts into labels;
 * otherwise it serializes chart data into a hidden field that client script reads to draw a chart.
 * The session's partner id and time zone are stored on the base class before any data is
 * requested.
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
    public class Authentications : DashboardUserControl
    {
        protected HtmlGenericControl divAuthenticationsUserControl;
        protected HtmlInputHidden hfAuthenticationsChart;
        protected HtmlGenericControl lblChartHeader;
        protected DropDownList ddlAuthenticationsChartType;
        protected HtmlGenericControl divNoDataFound;
        protected HtmlGenericControl lblNoDataFound;
        protected HtmlGenericControl divAuthenticationsChart;
        protected HtmlGenericControl divAuthenticationsClassic;
        protected Label lblThisWeek;
        protected Image imgSuccessfulThisWeek;
        protected Label lblDescSuccessThisWeek;
        protected Label lblSuccessfulThisWeek;
        protected Image imgFailedThisWeek;
        protected Label lblDescFailedThisWeek;
        protected Label lblFailedThisWeek;
        protected Label lblLastWeek;
        protected Image imgSuccessfulLastWeek;
        protected Label lblDescSuccessLastWeek;
        protected Label lblSuccessfulLastWeek;
        protected Image imgFailedLastWeek;
        protected Label lblDescFailedLastWeek;
        protected Label lblFailedLastWeek;
        protected Label lblThisMonth;
        protected Image imgSuccessfulThisMonth;
        protected Label lblDescSuccessThisMonth;
        protected Label lblSuccessfulThisMonth;
        protected Image imgFailedThisMonth;
        protected Label lblDescFailedThisMonth;
        protected Label lblFailedThisMonth;

        /// <summary>
        /// Selects which data set GetDashboardItemDataSet returns for this tile.
        /// </summary>
        private DashboardItem _dashboardItem => DashboardItem.Authentications;

        /// <summary>
        /// Lets the base class read the dropdown's current choice: the selected value is parsed as
        /// an integer id and mapped through DashboardChartType.Find.
        /// </summary>
        public override DashboardChartType SelectedDashboardChartType => DashboardChartType.Find(ddlAuthenticationsChartType.SelectedValue.ToInt32());

        protected void Page_Load(object sender, EventArgs e)
        {
            // A missing session entry counts as false, so the tile stays hidden until the flag is
            // set to true.
            var displayAuthentication = Session["DisplayAuthentications"] != null && Convert.ToBoolean(Session["DisplayAuthentications"]);

            if (!displayAuthentication)
            {
                divAuthenticationsUserControl.Visible = false;

                return;
            }

            // Set before LoadDashboardItem so the base class's data request uses the session's
            // partner filter and time zone.
            PartnerId = Session["FilterPartnerId"].ToInt32();
            TimeZone = Session["TimeZone"].ToString();

            lblChartHeader.InnerText = GetSystemMessage("frmTitleHome_aspxLabelCol2");
            lblNoDataFound.InnerText = GetSystemMessage("DashboardLabelNoDataFound");

            lblThisWeek.Text = GetSystemMessage("DashboardLabelThisWeek");
            lblLastWeek.Text = GetSystemMessage("DashboardLabelLastWeek");
            lblThisMonth.Text = GetSystemMessage("DashboardLabelThisMonth");

            imgSuccessfulThisWeek.ToolTip = GetSystemMessage("DashboardColumnSuccessfulRequests");
            imgSuccessfulLastWeek.ToolTip = GetSystemMessage("DashboardColumnSuccessfulRequests");
            imgSuccessfulThisMonth.ToolTip = GetSystemMessage("DashboardColumnSuccessfulRequests");

            lblDescSuccessThisWeek.Text = GetSystemMessage("DashboardColumnSuccessfulRequests");
            lblDescSuccessThisMonth.Text = GetSystemMessage("DashboardColumnSuccessfulRequests");
            lblDescSuccessLastWeek.Text = GetSystemMessage("DashboardColumnSuccessfulRequests");

            imgFailedThisWeek.ToolTip = GetSystemMessage("DashboardColumnFailedRequests");
            imgFailedLastWeek.ToolTip = GetSystemMessage("DashboardColumnFailedRequests");
            imgFailedThisMonth.ToolTip = GetSystemMessage("DashboardColumnFailedRequests");

            lblDescFailedThisWeek.Text = GetSystemMessage("DashboardColumnFailedRequests");
            lblDescFailedThisMonth.Text = GetSystemMessage("DashboardColumnFailedRequests");
            lblDescFailedLastWeek.Text = GetSystemMessage("DashboardColumnFailedRequests");

            // Order matters here: the dropdown must hold its items and selection before
            // LoadDashboardItem reads SelectedValue to choose between grid and chart.
            PopulateChartType();
            LoadDashboardItem();

            divAuthenticationsUserControl.Visible = true;
        }
        /// <summary>
        /// Page_Load runs before change events, so the data has already been loaded with the new
        /// selection; this second load only adds the startup script that makes the client redraw.
        /// </summary>
        protected void ddlAuthenticationsChartType_SelectedIndexChanged(object sender, EventArgs e)
        {
            LoadDashboardItem(true);
        }

        private void LoadDashboardItem(bool redrawChart = false)
        {
            // A null data set leaves every control as it was, with no labels filled and no redraw
            // requested.
            var dataSet = GetDashboardItemDataSet(_dashboardItem);

            if (dataSet == null)
            {
                return;
            }

            var chartType = DashboardChartType.Find(ddlAuthenticationsChartType.SelectedValue.ToInt32());

            // Disabled charts force the label view whatever the dropdown says. All six counts come
            // from the first row of the first table, and ToInt32 turns each cell into a whole
            // number before it is shown.
            if (chartType == DashboardChartType.Grid || !WebUtil.ChartsEnabled())
            {
                lblSuccessfulThisWeek.Text = dataSet.Tables[0].Rows[0]["SuccessfulRequestsThisWeekCount"].ToInt32().ToString();
                lblSuccessfulLastWeek.Text = dataSet.Tables[0].Rows[0]["SuccessfulRequestsLastWeekCount"].ToInt32().ToString();
                lblSuccessfulThisMonth.Text = dataSet.Tables[0].Rows[0]["SuccessfulRequestsThisMonthCount"].ToInt32().ToString();

                lblFailedThisWeek.Text = dataSet.Tables[0].Rows[0]["FailedRequestsThisWeekCount"].ToInt32().ToString();
                lblFailedLastWeek.Text = dataSet.Tables[0].Rows[0]["FailedRequestsLastWeekCount"].ToInt32().ToString();
                lblFailedThisMonth.Text = dataSet.Tables[0].Rows[0]["FailedRequestsThisMonthCount"].ToInt32().ToString();

                divAuthenticationsChart.Visible = false;
                divAuthenticationsClassic.Visible = true;

                // With charts off there is nothing to redraw, so the startup script is skipped. In
                // grid view with charts on, control falls through and a redraw is still registered
                // when requested.
                if (!WebUtil.ChartsEnabled())
                {
                    return;
                }
            }
            else if (chartType == DashboardChartType.Bar || chartType == DashboardChartType.StackedColumn)
            {
                var chartItem = new AuthenticationsChartItem(dataSet);

                var viewModel = new DashboardItemViewModel
                {
                    ChartType = chartType.Name,
                    ContainerName = divAuthenticationsChart.ClientID,
                    Data = chartItem.FormattedData
                };

                // The JSON carries the chart type name, the container's client id and the
                // formatted data, which the client side reads when DrawCharts runs.
                hfAuthenticationsChart.Value = JsonConvert.SerializeObject(viewModel);
                divAuthenticationsClassic.Visible = false;
                // HasData chooses between the chart container and the no-data message, so only one
                // of the two is shown.
                divAuthenticationsChart.Visible = chartItem.HasData;
                divNoDataFound.Visible = !chartItem.HasData;
            }

            if (redrawChart)
            {
                // Registered under the key "Chart" for this control's type, so the browser calls
                // DrawCharts() once the response has loaded.
                ScriptManager.RegisterStartupScript(this, GetType(), "Chart", "DrawCharts()", true);
            }
        }

        public void PopulateChartType()
        {
            // Items persist across postbacks, so filling the list only when it is empty keeps the
            // user's current selection instead of resetting it from session.
            if (ddlAuthenticationsChartType.Items.Count > 0)
            {
                return;
            }

            ddlAuthenticationsChartType.Items.Clear();

            // Only grid and bar are offered, in that order.
            var chartTypes = new List<DashboardChartType>()
                {
                    DashboardChartType.Grid,
                    DashboardChartType.Bar,
                };

            ddlAuthenticationsChartType.Items.AddRange(chartTypes.Select(chartType => new ListItem(chartType.Name, chartType.Id.ToString())).ToArray());
            // On the first fill the stored session choice is restored; without one, the value "0"
            // is selected.
            ddlAuthenticationsChartType.SelectedValue = Session["AuthenticationsChartType"] != null ? Session["AuthenticationsChartType"].ToString() : "0";
        }
    }
}
