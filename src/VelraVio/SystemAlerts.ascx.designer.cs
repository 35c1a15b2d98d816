namespace VelraVio
{
    public partial class SystemAlerts
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divSystemAlertsUserControl;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden hfSystemAlertsChart;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblChartHeader;
        protected global::System.Web.UI.WebControls.DropDownList ddlSystemAlertsChartType;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divNoDataFound;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblNoDataFound;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divSystemAlertsChart;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divSystemAlertsClassic;
        protected global::System.Web.UI.WebControls.Label lblThisWeek;
        protected global::System.Web.UI.WebControls.Image imgActionRequiredThisWeek;
        protected global::System.Web.UI.WebControls.Label lblDescActionRequiredThisWeek;
        protected global::System.Web.UI.WebControls.HyperLink hlActionRequiredThisWeek;
        protected global::System.Web.UI.WebControls.Image imgSevereItemsThisWeek;
        protected global::System.Web.UI.WebControls.Label lblDescSevereItemsThisWeek;
        protected global::System.Web.UI.WebControls.HyperLink hlSevereItemsThisWeek;
        protected global::System.Web.UI.WebControls.Image imgWarningThisWeek;
        protected global::System.Web.UI.WebControls.Label lblDescWarningThisWeek;
        protected global::System.Web.UI.WebControls.HyperLink hlWarningThisWeek;
        protected global::System.Web.UI.WebControls.Label lblLastWeek;
        protected global::System.Web.UI.WebControls.Image imgActionRequiredLastWeek;
        protected global::System.Web.UI.WebControls.Label lblDescActionRequiredLastWeek;
        protected global::System.Web.UI.WebControls.HyperLink hlActionRequiredLastWeek;
        protected global::System.Web.UI.WebControls.Image imgSevereItemsLastWeek;
        protected global::System.Web.UI.WebControls.Label lblDescSevereItemsLastWeek;
        protected global::System.Web.UI.WebControls.HyperLink hlSevereItemsLastWeek;
        protected global::System.Web.UI.WebControls.Image imgWarningLastWeek;
        protected global::System.Web.UI.WebControls.Label lblDescWarningLastWeek;
        protected global::System.Web.UI.WebControls.HyperLink hlWarningLastWeek;
        protected global::System.Web.UI.WebControls.Label lblThisMonth;
        protected global::System.Web.UI.WebControls.Image imgActionRequiredThisMonth;
        protected global::System.Web.UI.WebControls.Label lblDescActionRequiredThisMonth;
        protected global::System.Web.UI.WebControls.HyperLink hlActionRequiredThisMonth;
        protected global::System.Web.UI.WebControls.Image imgSevereItemsThisMonth;
        protected global::System.Web.UI.WebControls.Label lblDescSevereItemsThisMonth;
        protected global::System.Web.UI.WebControls.HyperLink hlSevereItemsThisMonth;
        protected global::System.Web.UI.WebControls.Image imgWarningThisMonth;
        protected global::System.Web.UI.WebControls.Label lblDescWarningThisMonth;
        protected global::System.Web.UI.WebControls.HyperLink hlWarningThisMonth;
    }
}
