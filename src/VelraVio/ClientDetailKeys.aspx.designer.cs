namespace VelraVio
{
    public partial class ClientDetailKeys
    {
        protected global::System.Web.UI.WebControls.PlaceHolder phErrorMsgBoxLocal;
        protected global::System.Web.UI.WebControls.Label lblPageHeader;
        protected global::System.Web.UI.WebControls.LinkButton btlSave;
        protected global::System.Web.UI.WebControls.LinkButton btlClose;
        protected global::System.Web.UI.WebControls.Label lblpdivLoginCredentials;
        protected global::System.Web.UI.WebControls.Label lblKeyName;
        protected global::System.Web.UI.WebControls.TextBox tbxKeyName;
        protected global::System.Web.UI.WebControls.Label lblAuth_Server_Login_Name;
        protected global::System.Web.UI.WebControls.TextBox tbxAuth_Server_Login_Name;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl btnCopyLoginName;
        protected global::System.Web.UI.WebControls.Label lblLoginCopied;
        protected global::System.Web.UI.WebControls.Label lblAuth_Server_Login_Password;
        protected global::System.Web.UI.WebControls.TextBox tbxAuth_Server_Login_Password;
        protected global::System.Web.UI.WebControls.LinkButton btnNewPassword;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl btnCopyLoginPass;
        protected global::System.Web.UI.WebControls.Label lblPasswordCopied;
        protected global::System.Web.UI.WebControls.Label lblCreatedDate;
        protected global::System.Web.UI.WebControls.TextBox tbxCreatedDate;
        protected global::System.Web.UI.WebControls.Label lblLastAccessedDate;
        protected global::System.Web.UI.WebControls.TextBox tbxLastAccessedDate;
        protected global::System.Web.UI.WebControls.Label lblLastAccessedFrom;
        protected global::System.Web.UI.WebControls.TextBox tbxLastAccessedFrom;
        protected global::System.Web.UI.WebControls.Label lblpdivAccessRights;
        protected global::System.Web.UI.HtmlControls.HtmlTableRow trPermissionOptions;
        protected global::System.Web.UI.WebControls.Label lblAccessPermissions;
        protected global::System.Web.UI.WebControls.DropDownList ddlAccessPermissions;
        protected global::EO.Web.Grid Grid1;
        protected global::System.Web.UI.WebControls.Button btnAction;
        protected global::System.Web.UI.WebControls.Button btnClose;
    }
}
