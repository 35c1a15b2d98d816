namespace VelraVio.Fido
{

    public partial class server
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
