namespace VelraVio
{
  public partial class deviceresyncotp
  {
    protected global::System.Web.UI.UpdateProgress UpdateProgress2;
    protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    protected global::System.Web.UI.ScriptManager ScriptManager1;
    protected global::System.Web.UI.UpdatePanel UpdatePanel;
    protected global::System.Web.UI.WebControls.PlaceHolder phErrorMsgBoxLocal;
    protected global::System.Web.UI.WebControls.Label lblPageHeader;
    protected global::System.Web.UI.WebControls.Label lblPrinted_Serial_Number;
    protected global::System.Web.UI.WebControls.TextBox lblPrinted_Serial_NumberData;
    protected global::System.Web.UI.WebControls.Label lblNext_Counter;
    protected global::System.Web.UI.WebControls.TextBox tbxNext_CounterData;
    protected global::System.Web.UI.WebControls.Label lblOTP;
    protected global::System.Web.UI.WebControls.TextBox tbxOTP;
    protected global::System.Web.UI.WebControls.Label lblWindowSize;
    protected global::System.Web.UI.WebControls.TextBox tbxWindowSize;
    protected global::System.Web.UI.WebControls.Button btnAction;
    protected global::System.Web.UI.WebControls.Button btnActionClose;
  }
}
