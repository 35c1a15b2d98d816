namespace VelraVio
{
    public partial class PartnerUserDetailReadOnly
    {
        protected global::System.Web.UI.UpdateProgress UpdateProgress2;

        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.ScriptManager ScriptManager1;

        protected global::System.Web.UI.UpdatePanel UpdatePanel;

        protected global::System.Web.UI.WebControls.PlaceHolder phErrorMsgBoxLocal;

        protected global::System.Web.UI.WebControls.Label lblPageHeader;

        protected global::System.Web.UI.WebControls.LinkButton btlClose;

        protected global::System.Web.UI.WebControls.LinkButton btlSave;

        protected global::System.Web.UI.WebControls.LinkButton btlSendLoginEmail;

        protected global::System.Web.UI.WebControls.LinkButton btlVpnPinRest;

        protected global::System.Web.UI.WebControls.Label lblpdivLoginCredentials;

        protected global::System.Web.UI.WebControls.Label lblLogin_Name;

        protected global::System.Web.UI.WebControls.TextBox tbxLogin_NameData;

        protected global::System.Web.UI.WebControls.Label lblLogin_Password;

        protected global::System.Web.UI.WebControls.TextBox tbxLogin_PasswordData;

        protected global::System.Web.UI.WebControls.ImageButton btnNewPassword;

        protected global::System.Web.UI.WebControls.Label lblpdivUserCredential;

        protected global::System.Web.UI.WebControls.Label lblFirst_Name;

        protected global::System.Web.UI.WebControls.TextBox tbxFirst_NameData;

        protected global::System.Web.UI.WebControls.Label lblLast_Name;

        protected global::System.Web.UI.WebControls.TextBox tbxLast_NameData;

        protected global::System.Web.UI.WebControls.Label lblPrimaryEmail;

        protected global::System.Web.UI.WebControls.TextBox tbxEmailData;

        protected global::System.Web.UI.WebControls.Label lblAlternateEmail;

        protected global::System.Web.UI.WebControls.TextBox tbxAlternateEmail;

        protected global::System.Web.UI.WebControls.Label lblUserAddedOnDate;

        protected global::System.Web.UI.WebControls.TextBox tbxUserAddedOnDate;

        protected global::System.Web.UI.WebControls.Label lblCellPhone;

        protected global::System.Web.UI.WebControls.TextBox tbxCellPhone;

        protected global::System.Web.UI.WebControls.LinkButton btlTestSms;

        protected global::System.Web.UI.WebControls.LinkButton btlTestCall;

        protected global::System.Web.UI.WebControls.Label lblSSOFederationName;

        protected global::System.Web.UI.WebControls.TextBox tbxSSOFederationName;

        protected global::System.Web.UI.WebControls.Label lblBypassMFA;

        protected global::System.Web.UI.WebControls.CheckBox chkboxBypassMFA;

        protected global::System.Web.UI.WebControls.Label lblVIP;

        protected global::System.Web.UI.WebControls.CheckBox chkboxVIP;

        protected global::System.Web.UI.WebControls.Label lblpdivUserStatus;

        protected global::System.Web.UI.WebControls.Label lblStatus;

        protected global::System.Web.UI.WebControls.DropDownList ddlStatus;

        protected global::System.Web.UI.WebControls.Button btnClose;

        protected global::System.Web.UI.WebControls.Label lblGroupHeaderUser;

        protected global::System.Web.UI.WebControls.LinkButton hplNew;

        protected global::EO.Web.Grid Grid1;

        protected global::EO.Web.ScriptEvent scriptEventCommand;

        protected global::System.Web.UI.WebControls.Label lblHistory;

        protected global::EO.Web.Grid grdAuthenticationHistory;

        protected global::EO.Web.Dialog Dialog1;

        protected global::System.Web.UI.WebControls.Button btnConfirm;

        protected global::System.Web.UI.WebControls.Button btnCancel;

        protected global::System.Web.UI.WebControls.Image iconurl;

        protected global::System.Web.UI.WebControls.Label lblMessage;

        protected global::EO.Web.Dialog dlgSendLoginEmail;

        protected global::System.Web.UI.WebControls.Button btnConfirmSendEmail;

        protected global::System.Web.UI.WebControls.Button btnCancelSendEmail;

        protected global::System.Web.UI.WebControls.Label lblEnrollTemplate;

        protected global::System.Web.UI.WebControls.DropDownList ddlEnrollTemplate;

        protected global::System.Web.UI.WebControls.Label lblSendEmailMessage;
    }
}
