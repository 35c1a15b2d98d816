namespace VelraVio
{
    public partial class ClientDetail
    {
        protected global::System.Web.UI.UpdateProgress UpdateProgress2;
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.ScriptManager ScriptManager1;
        protected global::System.Web.UI.UpdatePanel UpdatePanel;
        protected global::System.Web.UI.WebControls.PlaceHolder phErrorMsgBoxLocal;
        protected global::System.Web.UI.WebControls.Label lblPageHeader;
        protected global::System.Web.UI.WebControls.LinkButton btlSave;
        protected global::System.Web.UI.WebControls.LinkButton btlClose;
        protected global::System.Web.UI.WebControls.HyperLink hlpNewApiKey;
        protected global::System.Web.UI.WebControls.Label lblpdivGeneralInfo;
        protected global::System.Web.UI.WebControls.Label lblDomain_Name;
        protected global::System.Web.UI.WebControls.TextBox tbxDomain_Name;
        protected global::System.Web.UI.WebControls.Label lblPartner_Name;
        protected global::System.Web.UI.WebControls.TextBox tbxPartner_Name;
        protected global::System.Web.UI.WebControls.Label lblPrintedSerialNumberPrefix;
        protected global::System.Web.UI.WebControls.TextBox tbxPrintedSerialNumberPrefixData;
        protected global::System.Web.UI.WebControls.Label lblpdivLoginCredentials;
        protected global::System.Web.UI.WebControls.LinkButton hplDeleteSelected;
        protected global::EO.Web.Grid Grid1;
        protected global::EO.Web.ScriptEvent scriptEventCommand;
        protected global::System.Web.UI.WebControls.Label lblEncyptionType;
        protected global::System.Web.UI.WebControls.DropDownList ddlEncryptionType;
        protected global::System.Web.UI.WebControls.Label lblpdivLicenseKey;
        protected global::System.Web.UI.WebControls.Label lblLicenseKey;
        protected global::System.Web.UI.WebControls.TextBox tbxLicenseKey;
        protected global::System.Web.UI.WebControls.Label labelpdivLicenseType;
        protected global::System.Web.UI.WebControls.Label lblLicenseType;
        protected global::System.Web.UI.WebControls.DropDownList ddlLicenseType;
        protected global::System.Web.UI.WebControls.Label lblpdivIPAuthentication;
        protected global::System.Web.UI.WebControls.CheckBox chkPerformIPValidate;
        protected global::System.Web.UI.WebControls.TextBox tbxServerIPAddress;
        protected global::System.Web.UI.WebControls.Label lblpdivPortal2faMethods;
        protected global::System.Web.UI.WebControls.CheckBox chkboxSendOtpSms;
        protected global::System.Web.UI.WebControls.CheckBox chkboxSendOtpEmail;
        protected global::System.Web.UI.WebControls.CheckBox chkboxSendOtpVoice;
        protected global::System.Web.UI.WebControls.CheckBox chkboxPushSmsQuestion;
        protected global::System.Web.UI.WebControls.CheckBox chkboxPushAppQuestion;
        protected global::System.Web.UI.WebControls.CheckBox chkboxPushVoice;
        protected global::System.Web.UI.WebControls.Label lblpdivStatus;
        protected global::System.Web.UI.WebControls.Label lblLast_Updated;
        protected global::System.Web.UI.WebControls.TextBox tbxLast_Updated;
        protected global::System.Web.UI.WebControls.Label lblLast_Updated_By;
        protected global::System.Web.UI.WebControls.TextBox tbxLast_Updated_By;
        protected global::System.Web.UI.WebControls.Button btnAction;
        protected global::System.Web.UI.WebControls.Button btnClose;
        protected global::EO.Web.Dialog dialogDelete;
        protected global::System.Web.UI.WebControls.Button btnConfirm;
        protected global::System.Web.UI.WebControls.Button btnCancel;
        protected global::System.Web.UI.WebControls.Image iconurl;
        protected global::System.Web.UI.WebControls.Label lblConsequencesMessage;
        protected global::System.Web.UI.WebControls.Label lblMessage;
    }
}
