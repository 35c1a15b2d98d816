namespace VelraVio
{
    public partial class DeviceCheckOtp
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Label lblPageHeader;

        protected global::System.Web.UI.WebControls.Label lblPrinted_Serial_Number;

        protected global::System.Web.UI.WebControls.TextBox lblPrinted_Serial_NumberData;

        protected global::System.Web.UI.WebControls.Label lblOTP;

        protected global::System.Web.UI.WebControls.TextBox tbxOTP;

        protected global::System.Web.UI.WebControls.Button btnAction;

        protected global::System.Web.UI.WebControls.Button btnActionClose;
    }
}
