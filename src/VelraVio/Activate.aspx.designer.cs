namespace VelraVio
{
    public partial class Activate
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;

        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.ScriptManager ScriptManager1;

        protected global::System.Web.UI.WebControls.Label lblpdivGeneralInfo;

        protected global::System.Web.UI.WebControls.PlaceHolder phErrorMsgBox;

        protected global::System.Web.UI.HtmlControls.HtmlTable tblActivateFields;

        protected global::System.Web.UI.HtmlControls.HtmlTableRow trShowMobileLinks;

        protected global::System.Web.UI.WebControls.Label lblDeviceActivationId;

        protected global::System.Web.UI.WebControls.TextBox tbxDeviceActivationId;

        protected global::System.Web.UI.HtmlControls.HtmlTableRow trShowDeviceType;

        protected global::System.Web.UI.WebControls.Label lblDeviceType;

        protected global::System.Web.UI.WebControls.TextBox tbxDeviceType;

        protected global::System.Web.UI.HtmlControls.HtmlTableRow trShowAccountName;

        protected global::System.Web.UI.WebControls.Label lblAccountName;

        protected global::System.Web.UI.WebControls.TextBox tbxAccountName;

        protected global::System.Web.UI.HtmlControls.HtmlTableRow trShowCapcha;

        protected global::System.Web.UI.WebControls.Image ImgQRCode;

        protected global::System.Web.UI.WebControls.Button btnEnroll;

        protected global::System.Web.UI.WebControls.Label lblFidoEnrollMessage;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblErrorMsgBoxLabel;

        protected global::System.Web.UI.HtmlControls.HtmlTableRow trVerifyOtp;

        protected global::System.Web.UI.WebControls.Label lblOtp;

        protected global::System.Web.UI.WebControls.TextBox tbxOtp;

        protected global::System.Web.UI.WebControls.Button btnVerify;

        protected global::System.Web.UI.WebControls.Button btnAction;

        protected global::System.Web.UI.WebControls.PlaceHolder PlaceHolder1;

        protected global::System.Web.UI.WebControls.Label lblCopy;
    }
}
