namespace VelraVio
{
    public partial class ClientCustomize
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.Label lblPageHeader;
        protected global::System.Web.UI.WebControls.LinkButton btlSave;
        protected global::System.Web.UI.WebControls.LinkButton btlClose;
        protected global::System.Web.UI.WebControls.Label lblpdivSMTPSettings;
        protected global::System.Web.UI.WebControls.CheckBox chkSetCustomSMTP;
        protected global::System.Web.UI.WebControls.Label lblSmtpWebConfigNote;
        protected global::System.Web.UI.WebControls.PlaceHolder phCustomSmtpFields;
        protected global::System.Web.UI.WebControls.Label lblSMTPHost;
        protected global::System.Web.UI.WebControls.TextBox tbxSMTPServerHost;
        protected global::System.Web.UI.WebControls.Label lblSMTPPort;
        protected global::System.Web.UI.WebControls.TextBox tbxSMTPPort;
        protected global::System.Web.UI.WebControls.Label lblSMTPUsername;
        protected global::System.Web.UI.WebControls.TextBox tbxSMTPUsername;
        protected global::System.Web.UI.WebControls.Label lblSMTPPassword;
        protected global::System.Web.UI.WebControls.TextBox tbxSMTPPassword;
        protected global::System.Web.UI.WebControls.ImageButton btnShowPassword;
        protected global::System.Web.UI.WebControls.Button btnAction;
        protected global::System.Web.UI.WebControls.Label lblpdivEmailSettings;
        protected global::System.Web.UI.WebControls.LinkButton hplNewEmailTemplate;
        protected global::System.Web.UI.WebControls.LinkButton hplDeleteSelected;
        protected global::EO.Web.Grid GridEmailTemplates;
        protected global::EO.Web.ScriptEvent scriptEventCommand;
        protected global::System.Web.UI.WebControls.HiddenField hdnCheckedEmailIds;
        protected global::System.Web.UI.WebControls.Button btnClose;
        protected global::EO.Web.Dialog Dialog1;
        protected global::System.Web.UI.WebControls.Button btnConfirm;
        protected global::System.Web.UI.WebControls.Button btnCancel;
        protected global::System.Web.UI.WebControls.Image iconurl;
        protected global::System.Web.UI.WebControls.Label lblMessage;
    }
}
