namespace VelraVio
{
    public partial class pamconfiguration
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm frmPAMConfiguration;

        protected global::System.Web.UI.WebControls.Label lblPAMConfigurationFileHeader;

        protected global::System.Web.UI.WebControls.HyperLink HyperLink1;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divPAMConfigurationOptions;

        protected global::System.Web.UI.WebControls.LinkButton lbCreateButton;

        protected global::System.Web.UI.WebControls.FileUpload FileUpload1;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divPAMConfigurationSettings;

        protected global::System.Web.UI.WebControls.Label lblPamApplicationKeyHeader;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divNoApiAccessControlKeysFound;

        protected global::System.Web.UI.WebControls.Label lblPamNoValidApplicationKeysFound;

        protected global::System.Web.UI.WebControls.HyperLink HyperLink2;

        protected global::System.Web.UI.HtmlControls.HtmlTable tblApiAccessControlKeys;

        protected global::System.Web.UI.WebControls.Label lblKeyName;

        protected global::System.Web.UI.WebControls.DropDownList ddlApiAccessControlKey;

        protected global::System.Web.UI.WebControls.Label lblLoginName;

        protected global::System.Web.UI.WebControls.TextBox tbxLoginName;

        protected global::System.Web.UI.WebControls.Label lblLoginKey;

        protected global::System.Web.UI.WebControls.TextBox tbxLoginKey;

        protected global::System.Web.UI.WebControls.Label lblPamAuthenticationServerHeader;

        protected global::System.Web.UI.WebControls.Label lblHost;

        protected global::System.Web.UI.WebControls.TextBox tbxHost;

        protected global::System.Web.UI.WebControls.Label lblPort;

        protected global::System.Web.UI.WebControls.TextBox tbxPort;

        protected global::System.Web.UI.WebControls.Label lblPath;

        protected global::System.Web.UI.WebControls.TextBox tbxPath;

        protected global::System.Web.UI.WebControls.Label lblCACertFilePath;

        protected global::System.Web.UI.WebControls.TextBox tbxCACertFilePath;

        protected global::System.Web.UI.WebControls.Label lblProxyServerHeader;

        protected global::System.Web.UI.WebControls.Label lblProxyServer;

        protected global::System.Web.UI.WebControls.TextBox tbxProxyServer;

        protected global::System.Web.UI.WebControls.Label lblProxyPort;

        protected global::System.Web.UI.WebControls.TextBox tbxProxyPort;

        protected global::System.Web.UI.WebControls.Label lblProxyUsername;

        protected global::System.Web.UI.WebControls.TextBox tbxProxyUsername;

        protected global::System.Web.UI.WebControls.Label lblProxyPassword;

        protected global::System.Web.UI.WebControls.TextBox tbxProxyPassword;

        protected global::System.Web.UI.WebControls.Label lblPamAuthenticaionModeHeader;

        protected global::System.Web.UI.WebControls.Label lblPamAuthenticatioMode;

        protected global::System.Web.UI.WebControls.DropDownList ddlAuthenticationMode;

        protected global::System.Web.UI.HtmlControls.HtmlTableRow trFirstFactorPasswordMode;

        protected global::System.Web.UI.WebControls.Label lblFirstFactorPasswordMode;

        protected global::System.Web.UI.WebControls.DropDownList ddlFirstFactorPassworMode;

        protected global::System.Web.UI.WebControls.Label lblPamPushAuthenticationHeader;

        protected global::System.Web.UI.WebControls.Label lblAllowPushAuthentication;

        protected global::System.Web.UI.WebControls.CheckBox chkboxAllowPushAuthentication;

        protected global::System.Web.UI.HtmlControls.HtmlTableRow trPushAppName;

        protected global::System.Web.UI.WebControls.Label lblPushAppName;

        protected global::System.Web.UI.WebControls.TextBox tbxPushAppName;

        protected global::System.Web.UI.HtmlControls.HtmlTableRow trPushReason;

        protected global::System.Web.UI.WebControls.Label lblPushReason;

        protected global::System.Web.UI.WebControls.TextBox tbxPushReason;

        protected global::System.Web.UI.WebControls.Label lblPamOneTimePasscodeHeader;

        protected global::System.Web.UI.WebControls.Label lblSendOneTimePasscode;

        protected global::System.Web.UI.WebControls.CheckBox chkboxSendOneTimePasscode;

        protected global::System.Web.UI.HtmlControls.HtmlTableRow trOneTimePasscodeType;

        protected global::System.Web.UI.WebControls.Label lblOneTimePasscodeType;

        protected global::System.Web.UI.WebControls.DropDownList ddlOneTimePasscodeType;

        protected global::System.Web.UI.WebControls.Label lblDisplayEchoVerificationCode;

        protected global::System.Web.UI.WebControls.CheckBox chkboxDisplayEchoVerificationCode;

        protected global::System.Web.UI.WebControls.Label lblPamCustomPrompts;

        protected global::System.Web.UI.WebControls.Label lblPasswordPrompt;

        protected global::System.Web.UI.WebControls.TextBox tbxPasswordPrompt;

        protected global::System.Web.UI.WebControls.Label lblOtpPrompt;

        protected global::System.Web.UI.WebControls.TextBox tbxOtpPrompt;

        protected global::System.Web.UI.WebControls.Label lblPushPrompt;

        protected global::System.Web.UI.WebControls.TextBox tbxPushPrompt;

        protected global::System.Web.UI.WebControls.Label lblPamMiscellaneousHeader;

        protected global::System.Web.UI.WebControls.Label lblEnableDebugging;

        protected global::System.Web.UI.WebControls.CheckBox chkboxEnableDebugging;

        protected global::System.Web.UI.WebControls.Label lblIncludeComments;

        protected global::System.Web.UI.WebControls.CheckBox chkboxIncludeComments;

        protected global::System.Web.UI.WebControls.Label lblPreview;

        protected global::System.Web.UI.WebControls.TextBox tbxPAMConfiguration;

        protected global::System.Web.UI.WebControls.Button btnGenerate;

        protected global::System.Web.UI.WebControls.Button btnDownload;

        protected global::System.Web.UI.WebControls.Button btnCancel;
    }
}
