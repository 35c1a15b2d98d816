namespace VelraVio
{
    public partial class ClientCustomizeU2f
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.Label lblPageHeader;
        protected global::System.Web.UI.WebControls.LinkButton btlClose;
        protected global::System.Web.UI.WebControls.Label lblClient;
        protected global::System.Web.UI.WebControls.DropDownList ddlClient;
        protected global::System.Web.UI.WebControls.Label lblAppId;
        protected global::System.Web.UI.WebControls.DropDownList ddlAppId;
        protected global::System.Web.UI.WebControls.Button btnDelete;
        protected global::System.Web.UI.WebControls.Button btnNew;
        protected global::System.Web.UI.WebControls.TextBox tbxNewAppId;
        protected global::EO.Web.Grid Grid1;
        protected global::EO.Web.ScriptEvent scriptEventCommand;
        protected global::System.Web.UI.WebControls.Button btnAction;
    }
}
