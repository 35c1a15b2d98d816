namespace VelraVio
{
    public partial class Deviceimport3Matrix
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.Label lblPageHeader;
        protected global::System.Web.UI.WebControls.Label lblClient;
        protected global::System.Web.UI.WebControls.DropDownList ddlClientData;
        protected global::System.Web.UI.WebControls.Label lblManufacturer;
        protected global::System.Web.UI.WebControls.DropDownList ddlManufacturerData;
        protected global::System.Web.UI.WebControls.Label lblOTP_Length;
        protected global::System.Web.UI.WebControls.DropDownList ddlOTP_LengthData;
        protected global::System.Web.UI.WebControls.Label lblTokenAlias;
        protected global::System.Web.UI.WebControls.TextBox tbxTokenAlias;
        protected global::System.Web.UI.WebControls.Label lblAddtionalComments;
        protected global::System.Web.UI.WebControls.TextBox tbxAddtionalComments;
        protected global::System.Web.UI.WebControls.Button btnAction;
        protected global::System.Web.UI.WebControls.Button btnClose;
    }
}
