namespace VelraVio
{
public partial class PartnerUserList
{
    protected global::System.Web.UI.UpdateProgress UpdateProgress1;
    protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    protected global::System.Web.UI.ScriptManager ScriptManager1;
    protected global::System.Web.UI.UpdatePanel UpdatePanel;
    protected global::System.Web.UI.WebControls.PlaceHolder phErrorMsgBoxLocal;
    protected global::System.Web.UI.WebControls.Label lblPageHeader;
    protected global::System.Web.UI.WebControls.HyperLink hplNew;
    protected global::System.Web.UI.WebControls.LinkButton hplDeleteSelected;
    protected global::System.Web.UI.HtmlControls.HtmlTableRow trAdmin;
    protected global::System.Web.UI.WebControls.Label lblClient;
    protected global::System.Web.UI.WebControls.DropDownList ddlClient;
    protected global::System.Web.UI.WebControls.Label lblRoleFilter;
    protected global::System.Web.UI.WebControls.DropDownList ddlRoleFilter;
    protected global::System.Web.UI.WebControls.Label lblVIPFilter;
    protected global::System.Web.UI.WebControls.CheckBox chkboxVIPFilter;
    protected global::System.Web.UI.WebControls.Label lblUserFilter;
    protected global::System.Web.UI.WebControls.DropDownList ddlFilterComparator;
    protected global::System.Web.UI.WebControls.TextBox tbxUserFilter;
    protected global::System.Web.UI.WebControls.ImageButton btnFilterUsers;
    protected global::System.Web.UI.WebControls.Label lblPageSize;
    protected global::System.Web.UI.WebControls.DropDownList ddlPageSize;
    protected global::EO.Web.Grid Grid1;
    protected global::EO.Web.ScriptEvent scriptEventCommand;
    protected global::EO.Web.Dialog Dialog1;
    protected global::System.Web.UI.WebControls.Button btnConfirm;
    protected global::System.Web.UI.WebControls.Button btnCancel;
    protected global::System.Web.UI.WebControls.Image iconurl;
    protected global::System.Web.UI.WebControls.Label lblMessage;
}
}
