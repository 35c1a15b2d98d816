/*
 * Renders a dashboard chart of authentications that can be narrowed by API key and IP address,
 * shown only when its session flag is set. Page_Load reads partner and time zone from Session and
 * sets the localized labels. On the first request it also fills the date pickers, chart type list
 * and filter lists, then loads unfiltered data. The filter, clear and chart-type handlers each
 * rebuild the date range from the pickers and call LoadDashboardItem, with the selected filters
 * or, for clear, none. LoadDashboardItem stores the filters in Session, fetches the data set and
 * writes a JSON view model into a hidden field for the client chart script.
 */
using EO.Web;
using Newtonsoft.Json;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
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
    public class AuthenticationsByApiKeyAndIp : DashboardUserControl
    {
        protected HtmlGenericControl divAuthenticationsByApiKeyAndIpUserControl;
        protected HtmlInputHidden hfAuthenticationsByApiKeyAndIpChart;
        protected HtmlGenericControl lblChartHeader;
        protected DropDownList ddlAuthenticationsByApiKeyAndIpChartType;
        protected Label lblStartDate;
        protected DatePicker dtPickerStart;
        protected Label lblEndDate;
        protected DatePicker dtPickerEnd;
        protected Label lblApiKey;
        protected DropDownList ddlApiKey;
        protected Label lblIpAddress;
        protected DropDownList ddlIpAddress;
        protected Button btnFilter;
        protected Button btnClearFilters;
        protected PlaceHolder phErrorMsgBoxLocal;
        protected HtmlGenericControl divNoDataFound;
        protected HtmlGenericControl lblNoDataFound;
        protected HtmlGenericControl divAuthenticationsByApiKeyAndIpChart;

        /// <summary>
        /// Fixed item that GetDashboardItemDataSet matches against the factory rules to choose the
        /// data source.
        /// </summary>
        private DashboardItem _dashboardItem => DashboardItem.AuthenticationsByApiKeyAndIp;

        /// <summary>
        /// Parses the dropdown's selected value as an integer id and looks it up; LoadDashboardItem
        /// repeats the same lookup rather than reading this property.
        /// </summary>
        public override DashboardChartType SelectedDashboardChartType => DashboardChartType.Find(ddlAuthenticationsByApiKeyAndIpChartType.SelectedValue.ToInt32());

        protected void Page_Load(object sender, EventArgs e)
        {
            // A missing session value counts as false, so the control stays hidden unless the flag
            // is explicitly set.
            var showAuthenticationsByApiKeyAndIpChart = Session["DisplayAuthenticationsByApiKeyAndIp"] != null ? Convert.ToBoolean(Session["DisplayAuthenticationsByApiKeyAndIp"]) : false;
            if (!showAuthenticationsByApiKeyAndIpChart)
            {
                divAuthenticationsByApiKeyAndIpUserControl.Visible = false;
                return;
            }

            // PartnerId and TimeZone must be set before any data load, since GetStartDate,
            // GetEndDate and the base class data fetch read them.
            PartnerId = Session["FilterPartnerId"].ToInt32();
            TimeZone = Session["TimeZone"].ToString();
            lblChartHeader.InnerText = GetSystemMessage("DashboardItemAuthenticationsByApiKeyAndIpTitle");
            lblNoDataFound.InnerText = GetSystemMessage("DashboardLabelNoDataFound");
            lblStartDate.Text = GetSystemMessage("GEN_LabelAuditStartDate");
            lblEndDate.Text = GetSystemMessage("GEN_LabelAuditEndDate");
            lblApiKey.Text = GetSystemMessage("DashboardLabelApiKey");
            lblIpAddress.Text = GetSystemMessage("DashboardLabelIpAddress");
            btnFilter.Text = GetSystemMessage("GEN_ButtonFilter");
            btnClearFilters.Text = GetSystemMessage("GEN_ButtonClear");

            // Pickers, lists and the initial chart are built only on the first request; on
            // postbacks the event handlers below do the reloading.
            if (!IsPostBack)
            {
                InitializeDatePickers();
                PopulateChartType();
                PopulateFilterDropdowns();
                // The first load passes no filters and no redraw flag, so no DrawCharts() startup
                // script is registered here.
                LoadDashboardItem(GetStartDate(), GetEndDate(), null, null);
            }

            divAuthenticationsByApiKeyAndIpUserControl.Visible = true;
        }

        protected void ddlAuthenticationsByApiKeyAndIpChartType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // An empty or whitespace value, which the "(Any)" entry has, becomes null, meaning no
            // filter. This handler does not validate the dates before loading.
            var apiKey = string.IsNullOrWhiteSpace(ddlApiKey.SelectedValue) ? null : ddlApiKey.SelectedValue;
            var ipAddress = string.IsNullOrWhiteSpace(ddlIpAddress.SelectedValue) ? null : ddlIpAddress.SelectedValue;
            LoadDashboardItem(GetStartDate(), GetEndDate(), apiKey, ipAddress, true);
        }

        protected void btnFilter_Click(object sender, EventArgs e)
        {
            // Messages from an earlier request are removed before validation adds new ones.
            phErrorMsgBoxLocal.Controls.Clear();

            // On invalid dates the chart and stored filters are left as they were.
            if (!ValidateFilters())
            {
                return;
            }

            var apiKey = string.IsNullOrWhiteSpace(ddlApiKey.SelectedValue) ? null : ddlApiKey.SelectedValue;
            var ipAddress = string.IsNullOrWhiteSpace(ddlIpAddress.SelectedValue) ? null : ddlIpAddress.SelectedValue;

            Session["FilterApiKeyName"] = apiKey;
            Session["FilterIpAddress"] = ipAddress;

            LoadDashboardItem(GetStartDate(), GetEndDate(), apiKey, ipAddress, true);
        }

        protected void btnClearFilters_Click(object sender, EventArgs e)
        {
            // Index 0 is the "(Any)" entry that PopulateFilterDropdowns inserts first; the date
            // pickers are left unchanged.
            ddlApiKey.SelectedIndex = 0;
            ddlIpAddress.SelectedIndex = 0;

            Session["FilterApiKeyName"] = null;
            Session["FilterIpAddress"] = null;

            phErrorMsgBoxLocal.Controls.Clear();
            LoadDashboardItem(GetStartDate(), GetEndDate(), null, null, true);
        }

        private void InitializeDatePickers()
        {
            // Both pickers accept only the last 90 days up to now; the default range is start =
            // now minus 7 days, end = now.
            var defaultStartDate = DateTime.Now.AddDays(-90);
            var defaultEndDate = DateTime.Now;

            dtPickerStart.MinValidDate = defaultStartDate;
            dtPickerStart.MaxValidDate = defaultEndDate;
            dtPickerEnd.MinValidDate = defaultStartDate;
            dtPickerEnd.MaxValidDate = defaultEndDate;

            // MinValue means the picker has no selection yet, so a date the user already picked is
            // kept.
            if (dtPickerStart.SelectedDate == DateTime.MinValue)
            {
                dtPickerStart.SelectedDate = DateTime.Now.AddDays(-7);
            }

            if (dtPickerEnd.SelectedDate == DateTime.MinValue)
            {
                dtPickerEnd.SelectedDate = defaultEndDate;
            }
        }

        private bool ValidateFilters()
        {
            return ValidateDates(dtPickerStart.SelectedDate, dtPickerEnd.SelectedDate, phErrorMsgBoxLocal);
        }

        private void PopulateFilterDropdowns()
        {
            // The connection is closed and disposed in finally, which also runs when Connect fails
            // and the method returns early.
            var db = new Connection();

            try
            {
                if (!db.Connect(false))
                {
                    return;
                }

                db.OpenConnection();

                var auditLogic = new InterfacePartnerUserAudit();

                var apiKeyNames = auditLogic.GetDistinctApiKeyNames(db, PartnerId);

                ddlApiKey.Items.Clear();
                // The empty value maps to null in the handlers; "(Admin Portal)" carries the
                // literal value "__NULL__", which is not blank and so is passed on as that string.
                ddlApiKey.Items.Add(new ListItem("(Any)", ""));
                ddlApiKey.Items.Add(new ListItem("(Admin Portal)", "__NULL__"));
                foreach (var apiKeyName in apiKeyNames)
                {
                    ddlApiKey.Items.Add(new ListItem(apiKeyName, apiKeyName));
                }

                var ipAddresses = auditLogic.GetDistinctIpAddresses(db, PartnerId);

                ddlIpAddress.Items.Clear();
                ddlIpAddress.Items.Add(new ListItem("(Any)", ""));
                foreach (var ipAddress in ipAddresses)
                {
                    ddlIpAddress.Items.Add(new ListItem(ipAddress, ipAddress));
                }
            }
            catch (Exception ex)
            {
                // A failure part way leaves the lists partly filled, e.g. API keys loaded but IP
                // addresses not, and the exception message is shown in the local message box.
                DisplayErrorMessage(phErrorMsgBoxLocal, "Error loading filter options: " + ex.Message);
            }
            finally
            {
                db.CloseConnection();
                db.Dispose();
            }
        }

        private bool IsValidIpAddress(string ipAddress)
        {
            // Returns whether IPAddress.TryParse accepts the text; the parsed value is discarded.
            System.Net.IPAddress result;
            return System.Net.IPAddress.TryParse(ipAddress, out result);
        }

        private DateTime GetEndDate()
        {
            // Expands the picked day to its last millisecond, e.g. day D becomes D 23:59:59.999 in
            // the user's time zone, then converts it to server time with TimeZone so the whole day
            // is included.
            return new DateTime(dtPickerEnd.SelectedDate.Year, dtPickerEnd.SelectedDate.Month, dtPickerEnd.SelectedDate.Day, 23, 59, 59, 999).ConvertLocalTimeToServerTime(TimeZone);
        }

        private DateTime GetStartDate()
        {
            // Uses midnight of the picked start day, converted from the user's TimeZone to server
            // time in the same way as GetEndDate.
            return new DateTime(dtPickerStart.SelectedDate.Year, dtPickerStart.SelectedDate.Month, dtPickerStart.SelectedDate.Day, 00, 00, 00, 000).ConvertLocalTimeToServerTime(TimeZone);
        }

        private void LoadDashboardItem(DateTime startDate, DateTime endDate, string apiKey, string ipAddress, bool redrawChart = false)
        {
            // The filters are not passed to GetDashboardItemDataSet; they are written to Session
            // here before the data set is fetched, so every load overwrites the stored filters,
            // including with null.
            Session["FilterApiKeyName"] = apiKey;
            Session["FilterIpAddress"] = ipAddress;

            var dataSet = GetDashboardItemDataSet(_dashboardItem, startDate, endDate);

            // No matching factory rule yields null; the method then returns without changing
            // visibility or registering a redraw.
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

            // Only Bar and StackedColumn produce output; any other type leaves the hidden field
            // and visibility unchanged.
            var chartType = DashboardChartType.Find(ddlAuthenticationsByApiKeyAndIpChartType.SelectedValue.ToInt32());

            if (chartType == DashboardChartType.Bar || chartType == DashboardChartType.StackedColumn)
            {
                var barChartItem = new AuthenticationsByApiKeyAndIpBarChartItem(dataSet);

                // The cast of FormattedData throws InvalidCastException if the chart item returns
                // another type; the container's ClientID tells the client script where to draw.
                var dashboardItemViewModel = new DashboardItemViewModel()
                {
                    ChartType = chartType.Name,
                    ContainerName = divAuthenticationsByApiKeyAndIpChart.ClientID,
                    Data = (List<List<object>>)barChartItem.FormattedData
                };

                hfAuthenticationsByApiKeyAndIpChart.Value = JsonConvert.SerializeObject(dashboardItemViewModel);

                // With no data the chart container is hidden and the no-data message shown
                // instead.
                divAuthenticationsByApiKeyAndIpChart.Visible = barChartItem.HasData;
                divNoDataFound.Visible = !barChartItem.HasData;
            }

            if (redrawChart)
            {
                // Registering with the fixed key "Chart" keeps the DrawCharts() call to one
                // registration per request for this type.
                ScriptManager.RegisterStartupScript(this, GetType(), "Chart", "DrawCharts()", true);
            }
        }

        private void PopulateChartType()
        {
            // Existing items mean the list was already built, so a second call keeps the current
            // selection.
            if (ddlAuthenticationsByApiKeyAndIpChartType.Items.Count > 0)
            {
                return;
            }

            ddlAuthenticationsByApiKeyAndIpChartType.Items.Clear();

            var _chartTypes = new List<DashboardChartType>()
            {
                DashboardChartType.Bar 
            };

            ddlAuthenticationsByApiKeyAndIpChartType.Items.AddRange(_chartTypes.Select(chartType => new ListItem(chartType.Name, chartType.Id.ToString())).ToArray());

            // The saved chart type comes from Session, falling back to "0" when none is stored.
            ddlAuthenticationsByApiKeyAndIpChartType.SelectedValue = Session["AuthenticationsByApiKeyAndIpChartType"] != null ? Session["AuthenticationsByApiKeyAndIpChartType"].ToString() : "0";
        }
    }
}
