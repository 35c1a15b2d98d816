namespace VelraVio
{
    public partial class AuditList
    {
        protected global::System.Web.UI.UpdateProgress UpdateProgress2;
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.ScriptManager ScriptManager1;
        protected global::System.Web.UI.UpdatePanel UpdatePanel;
        protected global::System.Web.UI.WebControls.PlaceHolder phErrorMsgBoxLocal;
        protected global::System.Web.UI.WebControls.Label lblPageHeader;
        protected global::System.Web.UI.HtmlControls.HtmlTableRow trAdmin;
        protected global::System.Web.UI.WebControls.Label lblClient;
        protected global::System.Web.UI.WebControls.DropDownList ddlClient;
        protected global::System.Web.UI.WebControls.Label lblUserFilter;
        protected global::System.Web.UI.WebControls.DropDownList ddlFilterComparator;
        protected global::System.Web.UI.WebControls.TextBox tbxUserFilter;
        protected global::System.Web.UI.WebControls.ImageButton btnFilterUsers;
        protected global::System.Web.UI.WebControls.CheckBox cbIncludeSsoIdentity;
        protected global::System.Web.UI.WebControls.Label lblAction;
        protected global::System.Web.UI.WebControls.DropDownList ddlAction;
        protected global::System.Web.UI.WebControls.Label lblSeverity;
        protected global::System.Web.UI.WebControls.DropDownList ddlSeverity;
        protected global::System.Web.UI.WebControls.Label lblApiKey;
        protected global::System.Web.UI.WebControls.DropDownList ddlApiKey;
        protected global::System.Web.UI.WebControls.Label lblIpAddress;
        protected global::System.Web.UI.WebControls.DropDownList ddlIpAddress;
        protected global::System.Web.UI.WebControls.Label lblStartDate;
        protected global::EO.Web.DatePicker dtPickerStart;
        protected global::System.Web.UI.WebControls.Label lblEndDate;
        protected global::EO.Web.DatePicker dtPickerEnd;
        protected global::System.Web.UI.WebControls.Label lblPageSize;
        protected global::System.Web.UI.WebControls.DropDownList ddlPageSize;
        protected global::System.Web.UI.WebControls.Button btlDeleteCheckItems;
        protected global::System.Web.UI.WebControls.Button btnEmptyLog;
        protected global::System.Web.UI.WebControls.Button btnResetFilters;
        protected global::EO.Web.Grid Grid1;
        protected global::EO.Web.Dialog Dialog1;
        protected global::System.Web.UI.WebControls.Button btnConfirm;
        protected global::System.Web.UI.WebControls.Button btnCancel;
        protected global::System.Web.UI.WebControls.Image iconurl;
        protected global::System.Web.UI.WebControls.Label lblMessage;
    }
}
