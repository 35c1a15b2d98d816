namespace VelraVio
{
    public partial class ClientCustomizeUaf
    {
        protected global::System.Web.UI.WebControls.Label lblPageHeader;
        protected global::System.Web.UI.WebControls.Label lblClient;
        protected global::System.Web.UI.WebControls.DropDownList ddlClient;
        protected global::System.Web.UI.WebControls.Label lblpdivPolicyMatchCriteria;
        protected global::System.Web.UI.WebControls.TextBox tbxPolicyJson;
        protected global::System.Web.UI.WebControls.Button btnAction;
        protected global::System.Web.UI.WebControls.Button btnPaste;
    }
}
