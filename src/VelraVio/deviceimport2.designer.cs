namespace VelraVio
{
    public partial class DeviceImport2
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Label lblPageHeader;

        protected global::System.Web.UI.WebControls.Label lblpdivImportSampleData;

        protected global::System.Web.UI.WebControls.PlaceHolder dynamicformheader;

        protected global::System.Web.UI.WebControls.Label lblFileHasHeaderRecord;

        protected global::System.Web.UI.WebControls.CheckBox chkFileHasHeaderRecord;

        protected global::System.Web.UI.WebControls.Label lblpdivImportMapFields;

        protected global::System.Web.UI.WebControls.PlaceHolder dynamicform;

        protected global::System.Web.UI.WebControls.Button btnAction;

        protected global::System.Web.UI.WebControls.Button btnClose;
    }
}
