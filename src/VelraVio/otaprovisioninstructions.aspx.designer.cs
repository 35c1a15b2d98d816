namespace VelraVio
{
    public partial class otaprovisioninstructions
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;

        protected global::System.Web.UI.HtmlControls.HtmlLink PageTitleIcon;

        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Label lblWhy;

        protected global::System.Web.UI.HtmlControls.HtmlAnchor hplAndroid;

        protected global::System.Web.UI.WebControls.Label lblInstructionsAndroid;

        protected global::System.Web.UI.HtmlControls.HtmlAnchor hpliOS;

        protected global::System.Web.UI.WebControls.Label lblInstructionsiOS;

        protected global::System.Web.UI.WebControls.Label lblCopy;
    }
}
