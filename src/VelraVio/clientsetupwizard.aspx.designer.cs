namespace VelraVio
{
    public partial class ClientSetupWizard
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.Label lblPageHeader;
        protected global::System.Web.UI.WebControls.HyperLink hplNew;
        protected global::System.Web.UI.WebControls.LinkButton btlSave;
        protected global::System.Web.UI.WebControls.LinkButton btlClose;
        protected global::System.Web.UI.WebControls.Label lblpdivGeneralInfo;
        protected global::System.Web.UI.WebControls.Label lblDomain_Name;
        protected global::System.Web.UI.WebControls.TextBox tbxDomain_Name;
        protected global::System.Web.UI.WebControls.Label lblPartner_Name;
        protected global::System.Web.UI.WebControls.TextBox tbxPartner_Name;
        protected global::System.Web.UI.WebControls.Label lblEncyptionType;
        protected global::System.Web.UI.WebControls.DropDownList ddlEncryptionType;
        protected global::System.Web.UI.WebControls.Label lblpdivUserCredentials;
        protected global::System.Web.UI.WebControls.Label lblLogin_Name;
        protected global::System.Web.UI.WebControls.TextBox tbxLogin_NameData;
        protected global::System.Web.UI.WebControls.Label lblLogin_Password;
        protected global::System.Web.UI.WebControls.TextBox tbxLogin_PasswordData;
        protected global::System.Web.UI.WebControls.Label lblFirst_Name;
        protected global::System.Web.UI.WebControls.TextBox tbxFirst_NameData;
        protected global::System.Web.UI.WebControls.Label lblLast_Name;
        protected global::System.Web.UI.WebControls.TextBox tbxLast_NameData;
        protected global::System.Web.UI.WebControls.Label lblEmail;
        protected global::System.Web.UI.WebControls.TextBox tbxEmailData;
        protected global::System.Web.UI.WebControls.Label lblCellPhone;
        protected global::System.Web.UI.WebControls.TextBox tbxCellPhone;
        protected global::System.Web.UI.WebControls.Label lblLicenseType;
        protected global::System.Web.UI.WebControls.DropDownList ddlLicenseType;
        protected global::System.Web.UI.WebControls.Label lblDeviceType;
        protected global::System.Web.UI.WebControls.DropDownList ddlDeviceType;
        protected global::VelraVio.Controls.sp.MobileUsageControl ucMobileUsage;
        protected global::System.Web.UI.WebControls.Label lbldivApiAccessControlKeys;
        protected global::System.Web.UI.WebControls.Label lblAddApiKey;
        protected global::System.Web.UI.WebControls.CheckBox chkAddApiKey;
        protected global::System.Web.UI.HtmlControls.HtmlTable tblApiPermissionKey;
        protected global::System.Web.UI.WebControls.Label lblKeyName;
        protected global::System.Web.UI.WebControls.TextBox tbxKeyName;
        protected global::System.Web.UI.WebControls.Label lblKeyIdentifier;
        protected global::System.Web.UI.WebControls.TextBox tbxKeyIdentifier;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl btnCopyKeyIdentifier;
        protected global::System.Web.UI.WebControls.Label lblLoginCopied;
        protected global::System.Web.UI.WebControls.Label lblKeyToken;
        protected global::System.Web.UI.WebControls.TextBox tbxKeyToken;
        protected global::System.Web.UI.WebControls.LinkButton btnKeyToken;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl btnCopyKeyToken;
        protected global::System.Web.UI.WebControls.Label lblPasswordCopied;
        protected global::System.Web.UI.HtmlControls.HtmlTableRow trPermissionOptions;
        protected global::System.Web.UI.WebControls.Label lblAccessPermissions;
        protected global::System.Web.UI.WebControls.DropDownList ddlAccessPermissions;
        protected global::System.Web.UI.HtmlControls.HtmlTable tblApiPermissionKeyGrid;
        protected global::EO.Web.Grid Grid1;
        protected global::System.Web.UI.WebControls.Button btnAction;
        protected global::System.Web.UI.WebControls.Button btnClose;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divEmailPreview;
        protected global::System.Web.UI.WebControls.Label lblEmailPreview;
        protected global::System.Web.UI.WebControls.TextBox tbxPreview;
        protected global::System.Web.UI.WebControls.Button btnEditEmailTemplate;
        protected global::System.Web.UI.WebControls.Button btnSendEmailNotification;
    }
}
