namespace VelraVio
{
  public partial class ClientCustomizeSsoDownloadCert
  {
    protected global::System.Web.UI.HtmlControls.HtmlForm form1;
  }
}
