namespace VelraVio
{
    public partial class PartnerUserImport2
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Label lblPageHeader;

        protected global::System.Web.UI.WebControls.Panel pnlAdFilterInfo;

        protected global::System.Web.UI.WebControls.Label lblAdFilterInfo;

        protected global::System.Web.UI.WebControls.Label lblpdivImportSampleData;

        protected global::EO.Web.Grid Grid1;

        protected global::System.Web.UI.WebControls.Label lblpdivImportMapFields;

        protected global::System.Web.UI.WebControls.PlaceHolder dynamicform;

        protected global::System.Web.UI.WebControls.Button btnAction;

        protected global::System.Web.UI.WebControls.Button btnClose;
    }
}
