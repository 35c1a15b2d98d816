namespace VelraVio.server
{
    public partial class apiproxy
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
