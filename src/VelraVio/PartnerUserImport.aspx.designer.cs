namespace VelraVio
{
    public partial class PartnerUserImport1
    {
        protected global::System.Web.UI.WebControls.Label lblPageHeader;
        protected global::System.Web.UI.WebControls.Label lblUserImportType;
        protected global::System.Web.UI.WebControls.DropDownList ddlUserImportType;
        protected global::System.Web.UI.WebControls.Label lblImportFile;
        protected global::System.Web.UI.WebControls.FileUpload FileUpload1;
        protected global::System.Web.UI.WebControls.Label lblADEndPoint;
        protected global::System.Web.UI.WebControls.TextBox tbxADEndPoint;
        protected global::System.Web.UI.WebControls.Label lblADDC;
        protected global::System.Web.UI.WebControls.TextBox tbxADDC;
        protected global::System.Web.UI.WebControls.Label lblADOU;
        protected global::System.Web.UI.WebControls.TextBox tbxADOU;
        protected global::System.Web.UI.WebControls.Label lblADUsername;
        protected global::System.Web.UI.WebControls.TextBox tbxADUsername;
        protected global::System.Web.UI.WebControls.Label lblADPassword;
        protected global::System.Web.UI.WebControls.TextBox tbxADPassword;
        protected global::System.Web.UI.WebControls.Label lblFilterHelper;
        protected global::System.Web.UI.WebControls.DropDownList ddlFilterHelper;
        protected global::System.Web.UI.WebControls.Button btnShowGroups;
        protected global::System.Web.UI.WebControls.Label lblADFilter;
        protected global::System.Web.UI.WebControls.TextBox tbxADFilter;
        protected global::System.Web.UI.WebControls.Button btnAction;
        protected global::System.Web.UI.WebControls.Button btnClose;
    }
}
