namespace VelraVio
{
    public partial class BroadcastMessage
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Label lblPageHeader;

        protected global::System.Web.UI.WebControls.Label lblEmailFormat;

        protected global::System.Web.UI.WebControls.DropDownList ddlEmailFormat;

        protected global::System.Web.UI.WebControls.Label lblSubject;

        protected global::System.Web.UI.WebControls.TextBox tbxSubject;

        protected global::System.Web.UI.WebControls.Label lblDescription;

        protected global::System.Web.UI.WebControls.TextBox tbxDescription;

        protected global::System.Web.UI.WebControls.Label lblDistributionList;

        protected global::System.Web.UI.WebControls.TextBox tbxDistributionList;

        protected global::System.Web.UI.WebControls.Button btnCopy;

        protected global::System.Web.UI.WebControls.Button btnAction;

        protected global::System.Web.UI.WebControls.Button btnClose;
    }
}
