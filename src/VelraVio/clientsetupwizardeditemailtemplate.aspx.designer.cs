namespace VelraVio
{
    public partial class Clientsetupwizardeditemailtemplate
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm frmClientSetupWizardEditEmailTemplate;

        protected global::System.Web.UI.WebControls.Label lblPageHeader;

        protected global::System.Web.UI.WebControls.HyperLink hplBack;

        protected global::System.Web.UI.WebControls.Label lblLicenseTypeHeader;

        protected global::System.Web.UI.WebControls.Label lblLicenseType;

        protected global::System.Web.UI.WebControls.DropDownList ddlLicenseType;

        protected global::System.Web.UI.WebControls.Label lblSubject;

        protected global::System.Web.UI.WebControls.TextBox tbxSubject;

        protected global::System.Web.UI.WebControls.Label lblBody;

        protected global::System.Web.UI.WebControls.TextBox tbxBody;

        protected global::System.Web.UI.WebControls.Button btnSave;

        protected global::System.Web.UI.WebControls.Button btnCancel;
    }
}
