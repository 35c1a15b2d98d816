namespace VelraVio
{
  public partial class Home
  {
    protected global::System.Web.UI.UpdateProgress UpdateProgress2;
    protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    protected global::System.Web.UI.ScriptManager ScriptManager1;
    protected global::System.Web.UI.UpdatePanel UpdatePanel;
    protected global::System.Web.UI.HtmlControls.HtmlTableRow trAdmin;
    protected global::System.Web.UI.WebControls.Label lblClient;
    protected global::System.Web.UI.WebControls.DropDownList ddlClient;
    protected global::System.Web.UI.WebControls.Button btnSaveChartType;
    protected global::System.Web.UI.HtmlControls.HtmlGenericControl divSystemAlerts;
    protected global::System.Web.UI.UpdatePanel SystemAlertsUpdatePanel;
    protected SystemAlerts SystemAlertsDashboardControl;
    protected global::System.Web.UI.HtmlControls.HtmlGenericControl divUsers;
    protected global::System.Web.UI.UpdatePanel UsersUpdatePanel;
    protected Users UsersDashboardControl;
    protected global::System.Web.UI.HtmlControls.HtmlGenericControl divTokens;
    protected global::System.Web.UI.UpdatePanel TokensUpdatePanel;
    protected Tokens TokensDashboardControl;
    protected global::System.Web.UI.HtmlControls.HtmlGenericControl divAuthentications;
    protected global::System.Web.UI.UpdatePanel AuthenticationsPanel;
    protected Authentications AuthenticationsDashboardControl;
    protected global::System.Web.UI.HtmlControls.HtmlGenericControl divAuthenticationsByDateRangeDaily;
    protected global::System.Web.UI.UpdatePanel AuthenticationsByDateRangeDailyPanel;
    protected AuthenticationsByDateRangeDaily AuthenticationsByDateRangeDailyDashboardControl;
    protected global::System.Web.UI.HtmlControls.HtmlGenericControl divAuthenticationsByDateRangeWeekly;
    protected global::System.Web.UI.UpdatePanel AuthenticationsByDateRangeWeeklyPanel;
    protected AuthenticationsByDateRangeWeekly AuthenticationsByDateRangeWeeklyDashboardControl;
    protected global::System.Web.UI.HtmlControls.HtmlGenericControl divAuthenticationsByDateRangeMonthly;
    protected global::System.Web.UI.UpdatePanel AuthenticationsByDateRangeMonthlyPanel;
    protected AuthenticationsByDateRangeMonthly AuthenticationsByDateRangeMonthlyDashboardControl;
    protected global::System.Web.UI.HtmlControls.HtmlGenericControl divAuthenticationsByApiKeyAndIp;
    protected global::System.Web.UI.UpdatePanel AuthenticationsByApiKeyAndIpPanel;
    protected AuthenticationsByApiKeyAndIp AuthenticationsByApiKeyAndIpDashboardControl;
  }
}
