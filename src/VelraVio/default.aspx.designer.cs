namespace VelraVio
{
    public partial class _default
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.ScriptManager ScriptManager1;
        protected global::System.Web.UI.WebControls.PlaceHolder phErrorMsgBox;
        protected global::System.Web.UI.WebControls.Label lblDomain;
        protected global::System.Web.UI.WebControls.TextBox tbxDomain_Name;
        protected global::System.Web.UI.WebControls.Label lblUser_Name;
        protected global::System.Web.UI.WebControls.TextBox tbxUser_Name;
        protected global::System.Web.UI.WebControls.Label lblPassword;
        protected global::System.Web.UI.WebControls.TextBox tbxPassword;
        protected global::System.Web.UI.HtmlControls.HtmlTableRow OtpOptions;
        protected global::System.Web.UI.WebControls.Label lblOTP;
        protected global::System.Web.UI.WebControls.TextBox tbxOTP;
        protected global::System.Web.UI.WebControls.Button btnVerifyOtp;
        protected global::System.Web.UI.HtmlControls.HtmlTableRow AuthOptions;
        protected global::System.Web.UI.WebControls.Label lblAuthOptions;
        protected global::System.Web.UI.WebControls.ImageButton btTapAuthPush;
        protected global::System.Web.UI.WebControls.ImageButton btSMSPush;
        protected global::System.Web.UI.WebControls.ImageButton btVoicePush;
        protected global::System.Web.UI.WebControls.ImageButton btnSendSMSOTP;
        protected global::System.Web.UI.WebControls.ImageButton btnSendVoiceOTP;
        protected global::System.Web.UI.WebControls.ImageButton btnEMailOTP;
        protected global::System.Web.UI.WebControls.Button btnLogin;
        protected global::System.Web.UI.WebControls.Button btnCancel2FA;
        protected global::System.Web.UI.HtmlControls.HtmlInputButton btnUseFidoToken;
        protected global::System.Web.UI.WebControls.CheckBox chkAlwaysUseFidoSecurityKey;
        protected global::System.Web.UI.HtmlControls.HtmlInputButton btnCancelPush;
        protected global::System.Web.UI.WebControls.LinkButton hplForgotPassword;
        protected global::System.Web.UI.WebControls.Label lblCopy;
        protected global::System.Web.UI.WebControls.LinkButton hplTerms;
    }
}
