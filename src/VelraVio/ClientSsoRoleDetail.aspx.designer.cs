namespace VelraVio
{
    public partial class ClientSsoRoleDetail
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Label lblPageHeader;

        protected global::System.Web.UI.WebControls.HyperLink hplNew;

        protected global::System.Web.UI.WebControls.LinkButton btlSave;

        protected global::System.Web.UI.WebControls.LinkButton btlClose;

        protected global::System.Web.UI.WebControls.Label lblpdivRoleSettings;

        protected global::System.Web.UI.WebControls.Label lblRole_Name;

        protected global::System.Web.UI.WebControls.TextBox tbxRole_NameData;

        protected global::System.Web.UI.WebControls.Label lblDescription;

        protected global::System.Web.UI.WebControls.TextBox tbxDescription;

        protected global::System.Web.UI.WebControls.Label lblpdivRoleUsers;

        protected global::EO.Web.Grid Grid1;

        protected global::System.Web.UI.WebControls.Button btnAction;

        protected global::System.Web.UI.WebControls.Button btnClose;
    }
}
