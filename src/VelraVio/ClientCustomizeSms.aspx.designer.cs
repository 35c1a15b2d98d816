namespace VelraVio
{
    public partial class ClientCustomizeSms
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.Label lblPageHeader;
        protected global::System.Web.UI.WebControls.LinkButton btlSave;
        protected global::System.Web.UI.WebControls.LinkButton btlClose;
        protected global::System.Web.UI.WebControls.Label lblpdivSMSProviderSettings;
        protected global::System.Web.UI.WebControls.Label lblSMSProvider;
        protected global::System.Web.UI.WebControls.DropDownList ddlSMSProvider;
        protected global::System.Web.UI.WebControls.Label lblSMSServerLoginName;
        protected global::System.Web.UI.WebControls.TextBox tbxSMSServerLoginName;
        protected global::System.Web.UI.WebControls.Label lblSMSServerLoginPassword;
        protected global::System.Web.UI.WebControls.TextBox tbxSMSServerLoginPassword;
        protected global::System.Web.UI.WebControls.Label lblSMSServerSpecific1;
        protected global::System.Web.UI.WebControls.TextBox tbxSMSServerSpecific1;
        protected global::System.Web.UI.WebControls.TextBox tbxCellPhone;
        protected global::System.Web.UI.WebControls.Button btnAction;
        protected global::System.Web.UI.WebControls.Label lblpdivSMSTemplates;
        protected global::System.Web.UI.WebControls.LinkButton hplNewSmsTemplate;
        protected global::System.Web.UI.WebControls.LinkButton hplDeleteSmsSelected;
        protected global::EO.Web.Grid GridSmsTemplates;
        protected global::EO.Web.ScriptEvent scriptEventSmsCommand;
        protected global::System.Web.UI.WebControls.Label lblpdivVoiceTemplates;
        protected global::System.Web.UI.WebControls.LinkButton hplNewVoiceTemplate;
        protected global::System.Web.UI.WebControls.LinkButton hplDeleteVoiceSelected;
        protected global::EO.Web.Grid GridVoiceTemplates;
        protected global::EO.Web.ScriptEvent scriptEventVoiceCommand;
        protected global::System.Web.UI.WebControls.Button btnClose;
        protected global::EO.Web.Dialog Dialog1;
        protected global::System.Web.UI.WebControls.Button btnConfirm;
        protected global::System.Web.UI.WebControls.Button btnCancel;
        protected global::System.Web.UI.WebControls.Image iconurl;
        protected global::System.Web.UI.WebControls.Label lblMessage;
        protected global::System.Web.UI.WebControls.HiddenField hdnCheckedSmsIds;
        protected global::System.Web.UI.WebControls.HiddenField hdnCheckedVoiceIds;
    }
}
