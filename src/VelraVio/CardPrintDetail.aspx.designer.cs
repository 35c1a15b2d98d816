namespace VelraVio
{
    public partial class CardPrintDetail
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Label lblPageHeader;

        protected global::System.Web.UI.WebControls.Label lblSerialNumber;

        protected global::System.Web.UI.WebControls.TextBox tbxSerialNumber;

        protected global::System.Web.UI.WebControls.Button btnAction;

        protected global::System.Web.UI.WebControls.Button btnActionClose;
    }
}
