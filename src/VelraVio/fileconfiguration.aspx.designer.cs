namespace VelraVio
{
  public partial class fileconfiguration
  {
    protected global::System.Web.UI.HtmlControls.HtmlForm frmFileConfiguration;
    protected global::System.Web.UI.WebControls.Label lblPageHeader;
    protected global::System.Web.UI.WebControls.HyperLink hplBack;
    protected global::System.Web.UI.WebControls.Label lblFileConfigurationSettingsHeader;
    protected global::System.Web.UI.WebControls.Label lblFileType;
    protected global::System.Web.UI.WebControls.DropDownList ddlFileType;
    protected global::System.Web.UI.WebControls.Button btnChoose;
  }
}
