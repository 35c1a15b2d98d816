namespace VelraVio
{
    public partial class partneruserlicenseacknowledgment
    {
        protected global::System.Web.UI.WebControls.PlaceHolder phErrorMsgBoxLocal;
        protected global::System.Web.UI.WebControls.Label lblPageHeader;
        protected global::System.Web.UI.WebControls.Label lblClient;
        protected global::System.Web.UI.WebControls.DropDownList ddlClient;
        protected global::System.Web.UI.WebControls.Label lblUserFilter;
        protected global::System.Web.UI.WebControls.DropDownList ddlFilterComparator;
        protected global::System.Web.UI.WebControls.TextBox tbxUserFilter;
        protected global::System.Web.UI.WebControls.ImageButton btnFilterUsers;
        protected global::System.Web.UI.WebControls.Label lblPageSize;
        protected global::System.Web.UI.WebControls.DropDownList ddlPageSize;
        protected global::EO.Web.Grid Grid1;
    }
}
