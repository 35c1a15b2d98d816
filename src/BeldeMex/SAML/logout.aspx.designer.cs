namespace BeldeMex.SAML
{
    public partial class Logout
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.HtmlControls.HtmlImage ssologo;
        protected global::System.Web.UI.WebControls.Label lblCopy;
    }
}
