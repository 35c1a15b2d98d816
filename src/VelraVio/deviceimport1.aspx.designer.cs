namespace VelraVio
{
    public partial class DeviceImport1
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Label lblPageHeader;

        protected global::System.Web.UI.WebControls.Label lblImportFile;

        protected global::System.Web.UI.WebControls.FileUpload FileUpload1;

        protected global::System.Web.UI.WebControls.Label lblImportFileFormat;

        protected global::System.Web.UI.WebControls.DropDownList ddlImportFormat;

        protected global::System.Web.UI.WebControls.Label lblImportFileEncryption;

        protected global::System.Web.UI.WebControls.DropDownList ddlEncryption;

        protected global::System.Web.UI.WebControls.Button btnAction;

        protected global::System.Web.UI.WebControls.Button btnClose;
    }
}
