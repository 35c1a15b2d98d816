namespace VelraVio.apple_well_known
{
    public partial class WebForm1
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
