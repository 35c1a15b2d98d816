namespace VelraVio
{
    public partial class ChangePassword
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;

        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Label lblCurrentPassword;

        protected global::System.Web.UI.WebControls.TextBox tbxCurrentPassword;

        protected global::System.Web.UI.WebControls.Label lblNewPassword;

        protected global::System.Web.UI.WebControls.TextBox tbxNewPassword;

        protected global::System.Web.UI.WebControls.Label lblConfirmPassword;

        protected global::System.Web.UI.WebControls.TextBox tbxConfirmPassword;

        protected global::System.Web.UI.WebControls.Button btnSend;

        protected global::System.Web.UI.WebControls.Button btnClose;

        protected global::System.Web.UI.WebControls.PlaceHolder PlaceHolder1;
    }
}
