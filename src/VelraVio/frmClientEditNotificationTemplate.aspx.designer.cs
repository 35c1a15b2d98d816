namespace VelraVio
{
    public partial class ClientEditNotificationTemplate
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.Label lblPageHeader;
        protected global::System.Web.UI.WebControls.LinkButton btlSave;
        protected global::System.Web.UI.WebControls.LinkButton btlClose;
        protected global::System.Web.UI.WebControls.Panel pnlAccessDenied;
        protected global::System.Web.UI.WebControls.Label lblAccessDenied;
        protected global::System.Web.UI.WebControls.Panel pnlEditor;
        protected global::System.Web.UI.WebControls.Label lblTenantLabel;
        protected global::System.Web.UI.WebControls.TextBox tbxTenantName;
        protected global::System.Web.UI.WebControls.DropDownList ddlPartner;
        protected global::System.Web.UI.WebControls.Label lblTemplateInfoHeader;
        protected global::System.Web.UI.WebControls.Label lblTemplateNameLabel;
        protected global::System.Web.UI.WebControls.TextBox tbxTemplateName;
        protected global::System.Web.UI.WebControls.Label lblTemplateCodeLabel;
        protected global::System.Web.UI.WebControls.DropDownList ddlTemplateCode;
        protected global::System.Web.UI.WebControls.Label lblNotificationTypeLabel;
        protected global::System.Web.UI.WebControls.TextBox tbxNotificationType;
        protected global::System.Web.UI.WebControls.Label lblIsDefaultLabel;
        protected global::System.Web.UI.WebControls.CheckBox chkIsDefault;
        protected global::System.Web.UI.WebControls.Label lblIsDefaultHelp;
        protected global::System.Web.UI.WebControls.Label lblIsActiveLabel;
        protected global::System.Web.UI.WebControls.CheckBox chkIsActive;
        protected global::System.Web.UI.WebControls.Label lblContentFormatLabel;
        protected global::System.Web.UI.WebControls.DropDownList ddlContentFormat;
        protected global::System.Web.UI.WebControls.Panel pnlEmailFields;
        protected global::System.Web.UI.WebControls.Label lblEmailSettingsHeader;
        protected global::System.Web.UI.WebControls.Label lblFromNameLabel;
        protected global::System.Web.UI.WebControls.TextBox tbxFromName;
        protected global::System.Web.UI.WebControls.Label lblFromAddressLabel;
        protected global::System.Web.UI.WebControls.TextBox tbxFromAddress;
        protected global::System.Web.UI.WebControls.Label lblSubjectLabel;
        protected global::System.Web.UI.WebControls.TextBox tbxSubject;
        protected global::System.Web.UI.WebControls.Label lblBodyLabel;
        protected global::System.Web.UI.WebControls.TextBox tbxBody;
        protected global::System.Web.UI.WebControls.Label lblCharCount;
        protected global::System.Web.UI.WebControls.Label lblPlaceholdersLabel;
        protected global::System.Web.UI.WebControls.DropDownList ddlPlaceholders;
        protected global::System.Web.UI.WebControls.Button btnInsertPlaceholder;
        protected global::System.Web.UI.WebControls.Label lblPlaceholderHelp;
        protected global::System.Web.UI.WebControls.Button btnSave;
        protected global::System.Web.UI.WebControls.Button btnCancel;
        protected global::System.Web.UI.WebControls.Button btnResetDefault;
        protected global::System.Web.UI.WebControls.Button btnPreviewHtml;
        protected global::System.Web.UI.WebControls.Button btnSendTest;
    }
}
