namespace VelraVio
{
    public partial class Tokens
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divTokensUserControl;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden hfTokensChart;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblChartHeader;
        protected global::System.Web.UI.WebControls.DropDownList ddlTokensChartType;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divNoDataFound;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblNoDataFound;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divTokensStatusChart;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divTokensCountChart;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divTokensClassic;
        protected global::System.Web.UI.WebControls.Label lblEnabled;
        protected global::System.Web.UI.WebControls.Image imgEnabledCount;
        protected global::System.Web.UI.WebControls.Label lblEnabledCount;
        protected global::System.Web.UI.WebControls.Label lblDisabled;
        protected global::System.Web.UI.WebControls.Image imgDisabledCount;
        protected global::System.Web.UI.WebControls.Label lblDisabledCount;
        protected global::System.Web.UI.WebControls.Label lblNew;
        protected global::System.Web.UI.WebControls.Image imgNewCount;
        protected global::System.Web.UI.WebControls.Label lblNewCount;
        protected global::System.Web.UI.WebControls.Label lblMobileTokens;
        protected global::System.Web.UI.WebControls.Image imgMobileTokensCount;
        protected global::System.Web.UI.WebControls.Label lblMobileTokensCount;
        protected global::System.Web.UI.WebControls.Label lblHardTokens;
        protected global::System.Web.UI.WebControls.Image imgHardTokensCount;
        protected global::System.Web.UI.WebControls.Label lblHardTokensCount;
        protected global::System.Web.UI.WebControls.Label lblDesktopTokens;
        protected global::System.Web.UI.WebControls.Image imgDesktopTokensCount;
        protected global::System.Web.UI.WebControls.Label lblDesktopTokensCount;
        protected global::System.Web.UI.WebControls.Label lblSecurityKeyRings;
        protected global::System.Web.UI.WebControls.Image imgSecurityKeyRingsCount;
        protected global::System.Web.UI.WebControls.Label lblSecurityKeyRingsCount;
    }
}
