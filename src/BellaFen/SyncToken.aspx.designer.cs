namespace BellaFen
{
    public partial class SyncToken
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;
        protected global::System.Web.UI.HtmlControls.HtmlLink PageTitleIcon;
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.Label lblLeftContent;
        protected global::System.Web.UI.WebControls.ImageButton btnBack;
        protected global::System.Web.UI.WebControls.Label lblPageHeader;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divMessageBar;
        protected global::System.Web.UI.WebControls.PlaceHolder phErrorMsgBox;
        protected global::System.Web.UI.WebControls.Label lblConfirmOtp;
        protected global::System.Web.UI.WebControls.TextBox tbxConfirmOtp;
        protected global::System.Web.UI.WebControls.Label lblConfirmOtp2;
        protected global::System.Web.UI.WebControls.TextBox tbxConfirmOtp2;
        protected global::System.Web.UI.WebControls.Label lblSyncWindow;
        protected global::System.Web.UI.WebControls.TextBox tbxSyncWindow;
        protected global::System.Web.UI.WebControls.Button btnAction;
        protected global::System.Web.UI.WebControls.Button btnClose;
        protected global::System.Web.UI.WebControls.Label lblCopy;
    }
}
