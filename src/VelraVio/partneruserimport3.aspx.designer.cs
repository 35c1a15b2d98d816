namespace VelraVio
{
	public partial class PartnerUserImport3
	{
		protected global::System.Web.UI.HtmlControls.HtmlForm form1;
		protected global::System.Web.UI.WebControls.Label lblPageHeader;
		protected global::System.Web.UI.WebControls.Label lblClient;
		protected global::System.Web.UI.WebControls.DropDownList ddlClientData;
		protected global::System.Web.UI.WebControls.Label lblpdivNoDevices;
		protected global::System.Web.UI.WebControls.Label lblDevice_Type;
		protected global::System.Web.UI.WebControls.DropDownList ddlDevice_TypeData;
		protected global::System.Web.UI.WebControls.Label lblOTP_Type;
		protected global::System.Web.UI.WebControls.DropDownList ddlOTP_TypeData;
		protected global::System.Web.UI.WebControls.Label lblOTP_Length;
		protected global::System.Web.UI.WebControls.DropDownList ddlOTP_LengthData;
		protected global::System.Web.UI.WebControls.Label lblOTP_Window_Size;
		protected global::System.Web.UI.WebControls.TextBox tbxOTP_Window_SizeData;
		protected global::VelraVio.Controls.sp.MobileUsageControl ucMobileUsage;
		protected global::System.Web.UI.WebControls.Label lblGroup;
		protected global::System.Web.UI.WebControls.DropDownList ddlGroups;
		protected global::System.Web.UI.WebControls.CheckBox chkCreateGroup;
		protected global::System.Web.UI.WebControls.TextBox tbxNewGroup;
		protected global::System.Web.UI.WebControls.Label lblpdivUserNotifications;
		protected global::System.Web.UI.WebControls.CheckBox chkSendNotification;
		protected global::System.Web.UI.WebControls.CheckBox chkSendUserAccountInfo;
		protected global::System.Web.UI.WebControls.Panel pnlUserActivationTemplate;
		protected global::System.Web.UI.WebControls.Label lblUserActivationTemplate;
		protected global::System.Web.UI.WebControls.DropDownList ddlUserActivationTemplate;
		protected global::System.Web.UI.WebControls.CheckBox chkSendDeviceActivationInfo;
		protected global::System.Web.UI.WebControls.Panel pnlDeviceActivationTemplate;
		protected global::System.Web.UI.WebControls.Label lblDeviceActivationTemplate;
		protected global::System.Web.UI.WebControls.DropDownList ddlDeviceActivationTemplate;
		protected global::System.Web.UI.WebControls.Label lblDeliveryMethod;
		protected global::System.Web.UI.WebControls.DropDownList ddlDeliveryMethod;
		protected global::System.Web.UI.WebControls.Panel pnlDuplicateWarning;
		protected global::System.Web.UI.WebControls.Label lblDuplicateWarning;
		protected global::System.Web.UI.WebControls.Label lblpdivOptions;
		protected global::System.Web.UI.WebControls.CheckBox chkMergeDuplicateUsers;
		protected global::System.Web.UI.WebControls.CheckBox chkCommitWithErrors;
		protected global::System.Web.UI.WebControls.Button btnAction;
		protected global::System.Web.UI.WebControls.Button btnClose;
	}
}
