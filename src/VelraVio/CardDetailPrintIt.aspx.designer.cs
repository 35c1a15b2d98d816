namespace VelraVio
{
    public partial class CardDetailPrintIt
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;

        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Label PrintMessage;

        protected global::System.Web.UI.WebControls.PlaceHolder phBuildGrid;

        protected global::System.Web.UI.WebControls.Label lblSerialNumber;

        protected global::System.Web.UI.WebControls.Button btnAction;

        protected global::System.Web.UI.WebControls.Button btnActionClose;
    }
}
