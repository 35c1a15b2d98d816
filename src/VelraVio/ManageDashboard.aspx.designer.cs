namespace VelraVio
{
    public partial class ManageDashboard
    {
        protected global::System.Web.UI.UpdateProgress UpdateProgress2;

        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.ScriptManager ScriptManager1;

        protected global::System.Web.UI.UpdatePanel UpdatePanel;

        protected global::System.Web.UI.WebControls.PlaceHolder phErrorMsgBoxLocal;

        protected global::System.Web.UI.WebControls.Label lblManagePermissions;

        protected global::EO.Web.Grid Grid1;

        protected global::System.Web.UI.WebControls.Button btnSave;

        protected global::System.Web.UI.WebControls.Button btnClose;
    }
}
