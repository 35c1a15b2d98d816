namespace VelraVio
{
  public partial class BatcheList
  {
    protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    protected global::System.Web.UI.WebControls.PlaceHolder phErrorMsgBoxLocal;
    protected global::System.Web.UI.WebControls.Label lblPageHeader;
    protected global::System.Web.UI.WebControls.HyperLink hplNew;
    protected global::System.Web.UI.WebControls.LinkButton hplDeleteSelected;
    protected global::System.Web.UI.WebControls.Label lblClient;
    protected global::System.Web.UI.WebControls.DropDownList ddlClient;
    protected global::EO.Web.Grid Grid1;
    protected global::EO.Web.ScriptEvent scriptEventCommand;
    protected global::EO.Web.Dialog Dialog1;
    protected global::System.Web.UI.WebControls.Button btnConfirm;
    protected global::System.Web.UI.WebControls.Button btnCancel;
    protected global::System.Web.UI.WebControls.Image iconurl;
    protected global::System.Web.UI.WebControls.Label lblMessage;
  }
}
