namespace BellaFen
{
    public partial class ChangePasswordOtp
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;

        protected global::System.Web.UI.HtmlControls.HtmlLink PageTitleIcon;

        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Label lblLeftContent;

        protected global::System.Web.UI.WebControls.ImageButton btnBack;

        protected global::System.Web.UI.WebControls.Label lblPageHeader;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divMessageBar;

        protected global::System.Web.UI.WebControls.PlaceHolder phErrorMsgBox;

        protected global::System.Web.UI.WebControls.Label lblLogin_Name;

        protected global::System.Web.UI.WebControls.TextBox tbxLogin_NameData;

        protected global::System.Web.UI.WebControls.Label lblNewPassword;

        protected global::System.Web.UI.WebControls.TextBox tbxNewPassword;

        protected global::System.Web.UI.WebControls.Label lblConfirmPassword;

        protected global::System.Web.UI.WebControls.TextBox tbxConfirmPassword;

        protected global::System.Web.UI.HtmlControls.HtmlTableRow trVerifyOtp;

        protected global::System.Web.UI.WebControls.Label lblOtp;

        protected global::System.Web.UI.WebControls.TextBox tbxOtp;

        protected global::System.Web.UI.WebControls.Button btnAction;

        protected global::System.Web.UI.WebControls.Button btnClose;

        protected global::System.Web.UI.WebControls.Label lblCopy;
    }
}
