namespace BeldeMex.mobile
{
    public partial class info
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
