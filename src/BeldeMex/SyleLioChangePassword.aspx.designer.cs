namespace BeldeMex
{
	public partial class SyleLioChangePassword
	{
		protected global::System.Web.UI.HtmlControls.HtmlHead Head1;

		protected global::System.Web.UI.HtmlControls.HtmlForm form1;

		protected global::System.Web.UI.HtmlControls.HtmlImage ssologo;

		protected global::System.Web.UI.HtmlControls.HtmlGenericControl divMessageBar;

		protected global::System.Web.UI.WebControls.PlaceHolder phErrorMsgBox;

		protected global::System.Web.UI.WebControls.Label lblUser_Name;

		protected global::System.Web.UI.WebControls.TextBox tbxUser_Name;

		protected global::System.Web.UI.WebControls.Label lblPassword;

		protected global::System.Web.UI.WebControls.TextBox tbxPassword;

		protected global::System.Web.UI.WebControls.Label lblNewPassword;

		protected global::System.Web.UI.WebControls.TextBox tbxNewPassword;

		protected global::System.Web.UI.WebControls.Label lblConfirmPassword;

		protected global::System.Web.UI.WebControls.TextBox tbxConfirmPassword;

		protected global::System.Web.UI.WebControls.Label lblInstructions;

		protected global::System.Web.UI.WebControls.Label lblOTP;

		protected global::System.Web.UI.WebControls.TextBox tbxOTPPassword;

		protected global::System.Web.UI.WebControls.Button btnLogin;

		protected global::System.Web.UI.WebControls.Button btnCancel;

		protected global::System.Web.UI.WebControls.Label lblCopy;

		protected global::System.Web.UI.WebControls.Label lblBuildDate;
	}
}
