namespace VelraVio.Controls
{
    public partial class SyleLioIdSpinner
    {
        protected global::System.Web.UI.WebControls.Image imgUpdateProgress;
    }
}
