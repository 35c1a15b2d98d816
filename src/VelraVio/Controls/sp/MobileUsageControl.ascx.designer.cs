namespace VelraVio.Controls.sp
{
    public partial class MobileUsageControl
    {
        protected global::System.Web.UI.WebControls.Label lblMobileUsage;

        protected global::System.Web.UI.WebControls.CheckBox cbOath;

        protected global::System.Web.UI.WebControls.CheckBox cbPush;

        protected global::System.Web.UI.WebControls.CheckBox cbPushFido;

        protected global::System.Web.UI.WebControls.CheckBox cbPasswordless;

        protected global::System.Web.UI.WebControls.CheckBox cbRequireCredentials;
    }
}
