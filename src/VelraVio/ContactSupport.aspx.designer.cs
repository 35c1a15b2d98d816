namespace VelraVio
{
  public partial class ContactSupport
  {
    protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    protected global::System.Web.UI.WebControls.Label lblPageHeader;
    protected global::System.Web.UI.WebControls.Label lblpdivQuickLinks;
    protected global::System.Web.UI.WebControls.Label lblSite;
    protected global::System.Web.UI.WebControls.HyperLink hplSite;
    protected global::System.Web.UI.WebControls.Label lblHelpDeskEmail;
    protected global::System.Web.UI.WebControls.HyperLink hplHelpDeskEmail;
    protected global::System.Web.UI.WebControls.Label lblpdivSendMessage;
    protected global::System.Web.UI.WebControls.Label lblProblemArea;
    protected global::System.Web.UI.WebControls.DropDownList ddlProblemArea;
    protected global::System.Web.UI.WebControls.Label lblPhone;
    protected global::System.Web.UI.WebControls.TextBox tbxPhone;
    protected global::System.Web.UI.WebControls.Label lblEmail;
    protected global::System.Web.UI.WebControls.TextBox tbxEmail;
    protected global::System.Web.UI.WebControls.Label lblDescription;
    protected global::System.Web.UI.WebControls.TextBox tbxDescription;
    protected global::System.Web.UI.WebControls.Button btnAction;
    protected global::System.Web.UI.WebControls.Button btnClose;
  }
}
