namespace VelraVio
{
	public partial class DeviceAssign
	{
		protected global::System.Web.UI.UpdateProgress UpdateProgress2;
		protected global::System.Web.UI.HtmlControls.HtmlForm form1;
		protected global::System.Web.UI.ScriptManager ScriptManager1;
		protected global::System.Web.UI.UpdatePanel UpdatePanel;
		protected global::System.Web.UI.WebControls.PlaceHolder phErrorMsgBoxLocal;
		protected global::System.Web.UI.WebControls.Label lblPageHeader;
		protected global::System.Web.UI.WebControls.Label lblPrinted_Serial_Number;
		protected global::System.Web.UI.WebControls.TextBox tbxPrinted_Serial_NumberData;
		protected global::System.Web.UI.WebControls.Label lblAssignedUser;
		protected global::System.Web.UI.WebControls.TextBox tbxAssignedUser;
		protected global::AjaxControlToolkit.AutoCompleteExtender autoCompleteExtenderAssignedUser;
		protected global::System.Web.UI.WebControls.Label lblAllowReassignment;
		protected global::System.Web.UI.WebControls.CheckBox chkAllowReassignment;
		protected global::System.Web.UI.WebControls.Label lblEnableDevice;
		protected global::System.Web.UI.WebControls.CheckBox chkEnableDevice;
		protected global::System.Web.UI.WebControls.Label lblEmailTokenActivation;
		protected global::System.Web.UI.WebControls.CheckBox chkEmailTokenActivation;
		protected global::System.Web.UI.HtmlControls.HtmlTableRow trEmailTemplate;
		protected global::System.Web.UI.WebControls.Label lblEmailTemplate;
		protected global::System.Web.UI.WebControls.DropDownList ddlEmailTemplate;
		protected global::System.Web.UI.WebControls.Button btnAction;
		protected global::System.Web.UI.WebControls.Button btnCheck;
		protected global::System.Web.UI.WebControls.Button btnActionClose;
	}
}
