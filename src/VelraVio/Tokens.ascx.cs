/*
 * Renders a dashboard panel of token counts by status (enabled, disabled, new) and by kind
 * (mobile, hard, desktop, FIDO). Page_Load hides the panel unless a session flag is set, loads
 * partner and time zone, and fills localized captions. It then calls PopulateChartType before
 * LoadDashboardItem. LoadDashboardItem reads one dataset and either writes the seven counts into
 * labels or serializes two chart view models, a bar of statuses and a pie of token kinds, into a
 * single hidden field. A dropdown change reloads the panel and requests a client redraw.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Newtonsoft.Json;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models.DashboardItem;
using DashboardItem = SyleLioClassLib.Constants.DashboardItem;

namespace VelraVio
{
    public partial class Tokens : DashboardUserControl
    {
        /// <summary>
        /// Selects the dataset that GetDashboardItemDataSet returns for this panel on every load.
        /// </summary>
        private DashboardItem _dashboardItem => DashboardItem.Tokens;

        /// <summary>
        /// Resolves the dropdown's value to a chart type through DashboardChartType.Find, as
        /// LoadDashboardItem does.
        /// </summary>
        public override DashboardChartType SelectedDashboardChartType => DashboardChartType.Find(ddlTokensChartType.SelectedValue.ToInt32());

        #region Page Control Events

        protected void Page_Load(object sender, EventArgs e)
        {
            // The DisplayTokens key governs visibility; if it is absent, the value counts as false
            // and the panel is hidden.
            var displayActiveUsers = Session["DisplayTokens"] != null ? Convert.ToBoolean(Session["DisplayTokens"]) : false;
            if (!displayActiveUsers)
            {
                divTokensUserControl.Visible = false;
                return;
            }

            PartnerId = Session["FilterPartnerId"].ToInt32();
            TimeZone = Session["TimeZone"].ToString();

            lblChartHeader.InnerText = GetSystemMessage("frmTitleHome_aspxLabelCol4");
            lblNoDataFound.InnerText = GetSystemMessage("DashboardLabelNoDataFound");

            lblEnabled.Text = GetSystemMessage("GEN_LabelDeviceStatusEnabled");
            lblDisabled.Text = GetSystemMessage("GEN_LabelDeviceStatusDisabled");
            lblNew.Text = GetSystemMessage("GEN_LabelDeviceStatusNew");

            imgEnabledCount.ToolTip = GetSystemMessage("GEN_LabelDeviceStatusEnabled");
            imgDisabledCount.ToolTip = GetSystemMessage("GEN_LabelDeviceStatusDisabled");
            imgNewCount.ToolTip = GetSystemMessage("GEN_LabelDeviceStatusNew");

            lblMobileTokens.Text = GetSystemMessage("DashboardLabelStatsMobileTokens");
            lblHardTokens.Text = GetSystemMessage("DashboardLabelStatsHardTokens");
            lblDesktopTokens.Text = GetSystemMessage("DashboardLabelStatsDesktopTokens");
            lblSecurityKeyRings.Text = GetSystemMessage("DashboardLabelStatsFidoTokens");

            imgMobileTokensCount.ToolTip = GetSystemMessage("DashboardLabelStatsMobileTokens");
            imgHardTokensCount.ToolTip = GetSystemMessage("DashboardLabelStatsHardTokens");
            imgDesktopTokensCount.ToolTip = GetSystemMessage("DashboardLabelStatsDesktopTokens");
            imgSecurityKeyRingsCount.ToolTip = GetSystemMessage("DashboardLabelStatsFidoTokens");

            // PopulateChartType must run first so that LoadDashboardItem finds a selected value in
            // the dropdown.
            PopulateChartType();
            LoadDashboardItem();
            divTokensUserControl.Visible = true;
        }

        /// <summary>
        /// Reloads with redrawChart true so client DrawCharts repaints both charts after the
        /// postback.
        /// </summary>
        protected void ddlTokensChartType_SelectedIndexChanged(object sender, EventArgs e)
        {
            LoadDashboardItem(true);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The grid branch also runs whenever charts are disabled and then returns early. BarPie
        /// builds two charts. Any other chart type leaves every container as it was.
        /// </summary>
        private void LoadDashboardItem(bool redrawChart = false)
        {
            var ds = GetDashboardItemDataSet(_dashboardItem);
            // With no dataset, visibility stays unchanged and no redraw is requested.
            if (ds == null) return;

            var chartType = DashboardChartType.Find(ddlTokensChartType.SelectedValue.ToInt32());
            if (chartType == DashboardChartType.Grid || !WebUtil.ChartsEnabled())
            {
                // The first table must have at least one row. Each count passes through ToInt32
                // before display, so the labels show the integer form of the column value.
                lblEnabledCount.Text = ds.Tables[0].Rows[0]["EnabledTokenCount"].ToInt32().ToString();
                lblDisabledCount.Text = ds.Tables[0].Rows[0]["DisabledTokenCount"].ToInt32().ToString();
                lblNewCount.Text = ds.Tables[0].Rows[0]["NewTokenCount"].ToInt32().ToString();

                lblMobileTokensCount.Text = ds.Tables[0].Rows[0]["MobileTokensCount"].ToInt32().ToString();
                lblHardTokensCount.Text = ds.Tables[0].Rows[0]["HardTokensCount"].ToInt32().ToString();
                lblDesktopTokensCount.Text = ds.Tables[0].Rows[0]["DesktopTokensCount"].ToInt32().ToString();
                lblSecurityKeyRingsCount.Text = ds.Tables[0].Rows[0]["FidoTokenCount"].ToInt32().ToString();

                divTokensStatusChart.Visible = false;
                divTokensCountChart.Visible = false;
                divTokensClassic.Visible = true;
                // With charts disabled there is nothing to redraw, so the method returns before
                // any script is registered.
                if (!WebUtil.ChartsEnabled())
                {
                    return;
                }
            }
            else if (chartType == DashboardChartType.BarPie)
            {
                // Both chart items read the same dataset. The status item is drawn as Bar and the
                // count item as Pie, each bound to its own container by ClientID.
                var tokensStatusChartItem = new TokensStatusChartItem(ds);
                var tokensStatusChartViewModel = new DashboardItemViewModel
                                                 {
                                                     ChartType = DashboardChartType.Bar.Name,
                                                     ContainerName = divTokensStatusChart.ClientID,
                                                     Data = (List<List<object>>)tokensStatusChartItem.FormattedData
                                                 };

                var tokensCountChartItem = new TokensCountChartItem(ds);
                var tokensCountChartViewModel = new DashboardItemViewModel
                                                {
                                                    ChartType = DashboardChartType.Pie.Name,
                                                    ContainerName = divTokensCountChart.ClientID,
                                                    Data = (List<List<object>>)tokensCountChartItem.FormattedData
                                                };

                // The hidden field holds a JSON array of two models rather than a single object,
                // so client code reading hfTokensChart must handle an array.
                var chartViewModels = new[] { tokensStatusChartViewModel, tokensCountChartViewModel };
                hfTokensChart.Value = JsonConvert.SerializeObject(chartViewModels);

                // Both containers appear if either chart has data, so one of them may render
                // empty; the no-data message shows only when both are empty.
                var hasData = tokensStatusChartItem.HasData || tokensCountChartItem.HasData;
                divTokensClassic.Visible = false;
                divTokensStatusChart.Visible = divTokensCountChart.Visible = hasData;
                divNoDataFound.Visible = !hasData;
            }

            // The startup script key Chart is shared per control type, so DrawCharts is emitted
            // once per response.
            if (redrawChart) ScriptManager.RegisterStartupScript(this, GetType(), "Chart", "DrawCharts()", true);
        }

        public void PopulateChartType()
        {
            // Filling only an empty list keeps earlier items and the user's selection; the session
            // default applies only on the first fill.
            if (ddlTokensChartType.Items.Count > 0) return;

            ddlTokensChartType.Items.Clear();

            var charts = new List<DashboardChartType> { DashboardChartType.Grid, DashboardChartType.BarPie };
            ddlTokensChartType.Items.AddRange(charts.Select(chartType => new ListItem(chartType.Name, chartType.Id.ToString())).ToArray());

            // The stored value, or the string 0 when none is stored, must match the Id of Grid or
            // BarPie, since DropDownList rejects a value that is not among its items.
            ddlTokensChartType.SelectedValue = Session["TokensChartType"] != null ? Session["TokensChartType"].ToString() : "0";
        }

        #endregion
    }
}
