namespace BellaFen
{
    public partial class Activate
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;

        protected global::System.Web.UI.HtmlControls.HtmlLink PageTitleIcon;

        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Label lblLeftContent;

        protected global::System.Web.UI.WebControls.ImageButton btnBack;

        protected global::System.Web.UI.WebControls.Label lblPageHeader;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divMessageBar;

        protected global::System.Web.UI.WebControls.PlaceHolder phErrorMsgBox;

        protected global::System.Web.UI.WebControls.Label lblDeviceActivationId;

        protected global::System.Web.UI.WebControls.TextBox tbxDeviceActivationId;

        protected global::System.Web.UI.WebControls.Label lblAccountName;

        protected global::System.Web.UI.WebControls.TextBox tbxAccountName;

        protected global::System.Web.UI.WebControls.Label lblDownloadInstructions;

        protected global::System.Web.UI.HtmlControls.HtmlAnchor hplAndroid;

        protected global::System.Web.UI.WebControls.Label lblInstructionsAndroid;

        protected global::System.Web.UI.HtmlControls.HtmlAnchor hpliOS;

        protected global::System.Web.UI.WebControls.Label lblInstructionsiOS;

        protected global::System.Web.UI.HtmlControls.HtmlTableRow trShowInstantActivationLabel;

        protected global::System.Web.UI.WebControls.Label lblInstantActivation;

        protected global::System.Web.UI.HtmlControls.HtmlTableRow trShowInstantActivationLink;

        protected global::System.Web.UI.WebControls.Label lblInstantActivationLink;

        protected global::System.Web.UI.WebControls.ImageButton btnSendKeyCodeSMS;

        protected global::System.Web.UI.WebControls.ImageButton btnImageShowQRCode;

        protected global::System.Web.UI.HtmlControls.HtmlTableRow trShowQRCode;

        protected global::System.Web.UI.WebControls.Image ImgQRCode;

        protected global::System.Web.UI.HtmlControls.HtmlTableRow trVerifyOtp;

        protected global::System.Web.UI.WebControls.Label lblOtp;

        protected global::System.Web.UI.WebControls.TextBox tbxOtp;

        protected global::System.Web.UI.WebControls.Button btnVerify;

        protected global::System.Web.UI.WebControls.Button btnAction;

        protected global::System.Web.UI.WebControls.Button btnClose;

        protected global::System.Web.UI.WebControls.Button btnResetPin;

        protected global::System.Web.UI.WebControls.Label lblCopy;
    }
}
