namespace VelraVio
{
    public partial class JobPrintDetail
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.Label lblPageHeader;
        protected global::System.Web.UI.WebControls.Label lblClient;
        protected global::System.Web.UI.WebControls.DropDownList ddlClientData;
        protected global::System.Web.UI.WebControls.Label lblDescription;
        protected global::System.Web.UI.WebControls.TextBox tbxDescriptionData;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator vldDescription;
        protected global::System.Web.UI.WebControls.Label lblJobType;
        protected global::System.Web.UI.WebControls.TextBox tbxJobType;
        protected global::System.Web.UI.WebControls.Label lblJobStatus;
        protected global::System.Web.UI.WebControls.TextBox tbxJobStatus;
        protected global::System.Web.UI.WebControls.Label lblUnits;
        protected global::System.Web.UI.WebControls.TextBox tbxUnits;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator vldUnits;
        protected global::System.Web.UI.WebControls.Label lblSerialNumber;
        protected global::System.Web.UI.WebControls.TextBox tbxSerialNumber;
        protected global::System.Web.UI.WebControls.Label lblCreated_On;
        protected global::System.Web.UI.WebControls.TextBox tbxCreated_OnData;
        protected global::System.Web.UI.WebControls.Label lblLast_Updated;
        protected global::System.Web.UI.WebControls.TextBox tbxLast_UpdatedData;
        protected global::System.Web.UI.WebControls.Label lblLast_Updated_By;
        protected global::System.Web.UI.WebControls.TextBox tbxLast_Updated_ByData;
        protected global::System.Web.UI.WebControls.Button btnAction;
        protected global::System.Web.UI.WebControls.Button btnActionPrint;
        protected global::System.Web.UI.WebControls.Button btnActionClose;
    }
}
