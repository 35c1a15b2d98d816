namespace VelraVio
{
    public partial class SiteTerms
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.HiddenField hfTerms;

        protected global::System.Web.UI.WebControls.CheckBox chkboxAgreeToTerms;

        protected global::System.Web.UI.WebControls.Label lblAgreetoTermsOfUse;

        protected global::System.Web.UI.WebControls.Button btnConfirmLicenseAcknowledgment;

        protected global::System.Web.UI.WebControls.Button btnDownload;
    }
}
