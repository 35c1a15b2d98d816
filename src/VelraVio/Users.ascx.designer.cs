namespace VelraVio
{
    public partial class Users
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divUsersUserControl;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden hfUsersChart;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblChartHeader;
        protected global::System.Web.UI.WebControls.DropDownList ddlUsersChartType;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divNoDataFound;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblNoDataFound;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divUsersChart;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divUsersClassic;
        protected global::System.Web.UI.WebControls.Label lblLicensed;
        protected global::System.Web.UI.WebControls.Label lblLicensedUsers;
        protected global::System.Web.UI.WebControls.Label lblTotalCount;
        protected global::System.Web.UI.WebControls.Label lblDescNewUsersCount;
        protected global::System.Web.UI.WebControls.Label lblNewUsersCount;
        protected global::System.Web.UI.WebControls.Label lblDescDisabledUsersCount;
        protected global::System.Web.UI.WebControls.Label lblDisabledUsersCount;
        protected global::System.Web.UI.WebControls.Label lblThisWeek;
        protected global::System.Web.UI.WebControls.Label lblDescNewUsersThisWeek;
        protected global::System.Web.UI.WebControls.Label lblNewUsersThisWeek;
        protected global::System.Web.UI.WebControls.Label lblDescDisabledUsersThisWeek;
        protected global::System.Web.UI.WebControls.Label lblDisabledUsersThisWeek;
        protected global::System.Web.UI.WebControls.Label lblLastWeek;
        protected global::System.Web.UI.WebControls.Label lblDescNewUsersLastWeek;
        protected global::System.Web.UI.WebControls.Label lblNewUsersLastWeek;
        protected global::System.Web.UI.WebControls.Label lblDescDisabledUsersLastWeek;
        protected global::System.Web.UI.WebControls.Label lblDisabledUsersLastWeek;
        protected global::System.Web.UI.WebControls.Label lblThisMonth;
        protected global::System.Web.UI.WebControls.Label lblDescNewUsersThisMonth;
        protected global::System.Web.UI.WebControls.Label lblNewUsersThisMonth;
        protected global::System.Web.UI.WebControls.Label lblDescDisabledUsersThisMonth;
        protected global::System.Web.UI.WebControls.Label lblDisabledUsersThisMonth;
    }
}
