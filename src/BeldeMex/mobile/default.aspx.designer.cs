namespace BeldeMex.mobile
{
    public partial class _default
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;

        protected global::System.Web.UI.HtmlControls.HtmlLink Link1;

        protected global::System.Web.UI.HtmlControls.HtmlLink PageTitleIcon;

        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.HtmlControls.HtmlImage ssologo;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divMessageBar;

        protected global::System.Web.UI.WebControls.PlaceHolder phErrorMsgBox;

        protected global::EO.Web.Grid Grid1;

        protected global::EO.Web.ScriptEvent scriptEventCommand;

        protected global::System.Web.UI.WebControls.Label lblCopy;
    }
}
