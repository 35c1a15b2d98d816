namespace VelraVio
{
  public partial class DeviceList
  {
    protected global::System.Web.UI.UpdateProgress UpdateProgress2;
    protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    protected global::System.Web.UI.ScriptManager ScriptManager1;
    protected global::System.Web.UI.UpdatePanel UpdatePanel;
    protected global::System.Web.UI.WebControls.PlaceHolder phErrorMsgBoxLocal;
    protected global::System.Web.UI.WebControls.Label lblPageHeader;
    protected global::System.Web.UI.WebControls.HyperLink hplNew;
    protected global::System.Web.UI.WebControls.HyperLink hplAssignDevices;
    protected global::System.Web.UI.WebControls.LinkButton hplDeleteSelected;
    protected global::System.Web.UI.HtmlControls.HtmlTableRow trAdmin;
    protected global::System.Web.UI.WebControls.Label lblClient;
    protected global::System.Web.UI.WebControls.DropDownList ddlClient;
    protected global::System.Web.UI.WebControls.Label lblBatch;
    protected global::System.Web.UI.WebControls.DropDownList ddlBatch;
    protected global::System.Web.UI.WebControls.Label lblType;
    protected global::System.Web.UI.WebControls.DropDownList ddlType;
    protected global::System.Web.UI.WebControls.Label lblStatus;
    protected global::System.Web.UI.WebControls.DropDownList ddlStatus;
    protected global::System.Web.UI.WebControls.Label lblDeviceStatus;
    protected global::System.Web.UI.WebControls.DropDownList ddlDeviceStatus;
    protected global::System.Web.UI.WebControls.Label lblSerialNumber;
    protected global::System.Web.UI.WebControls.DropDownList ddlSerialNumberFilterComparator;
    protected global::System.Web.UI.WebControls.TextBox tbxSerialNumber;
    protected global::System.Web.UI.WebControls.ImageButton btnFindSerial;
    protected global::System.Web.UI.WebControls.Label lblAssignedUser;
    protected global::System.Web.UI.WebControls.DropDownList ddlUserFilterComparator;
    protected global::System.Web.UI.WebControls.TextBox tbxAssignedUser;
    protected global::System.Web.UI.WebControls.ImageButton btnFindUser;
    protected global::System.Web.UI.WebControls.Label lblPageSize;
    protected global::System.Web.UI.WebControls.DropDownList ddlPageSize;
    protected global::EO.Web.Grid Grid1;
    protected global::EO.Web.ScriptEvent scriptEventCommand;
    protected global::EO.Web.Dialog Dialog1;
    protected global::System.Web.UI.WebControls.Button btnConfirm;
    protected global::System.Web.UI.WebControls.Button btnCancel;
    protected global::System.Web.UI.WebControls.Image iconurl;
    protected global::System.Web.UI.WebControls.Label lblMessage;
  }
}
