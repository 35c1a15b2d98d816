namespace AuthServerAPIREST.OATH
{
    public partial class OathServer
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;

        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
