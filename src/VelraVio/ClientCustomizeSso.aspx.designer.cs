namespace VelraVio
{
    public partial class ClientCustomizeSso
    {
        protected global::System.Web.UI.UpdateProgress UpdateProgress2;
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.ScriptManager ScriptManager1;
        protected global::System.Web.UI.UpdatePanel UpdatePanel;
        protected global::System.Web.UI.WebControls.PlaceHolder phErrorMsgBoxLocal;
        protected global::System.Web.UI.WebControls.Label lblPageHeader;
        protected global::System.Web.UI.WebControls.LinkButton btlSave;
        protected global::System.Web.UI.WebControls.LinkButton btlClose;
        protected global::System.Web.UI.WebControls.Label lblClient;
        protected global::System.Web.UI.WebControls.DropDownList ddlClient;
        protected global::System.Web.UI.WebControls.Label lblpdivSSOSettings;
        protected global::System.Web.UI.WebControls.Label lblAllowSSO;
        protected global::System.Web.UI.WebControls.DropDownList ddlAllowSSO;
        protected global::System.Web.UI.WebControls.Label lblAllowSingleFactor;
        protected global::System.Web.UI.WebControls.DropDownList ddlAllowSingleFactor;
        protected global::System.Web.UI.WebControls.Label lblAllowChangePassword;
        protected global::System.Web.UI.WebControls.DropDownList ddlAllowChangePassword;
        protected global::System.Web.UI.WebControls.Label lblSSOLogoURL;
        protected global::System.Web.UI.WebControls.TextBox tbxSSOLogoURL;
        protected global::System.Web.UI.WebControls.Label lblStartIdp;
        protected global::System.Web.UI.WebControls.HyperLink btlStartIdp;
        protected global::System.Web.UI.WebControls.Label lblIdpMetaData;
        protected global::System.Web.UI.WebControls.HyperLink btlIdpMetaData;
        protected global::System.Web.UI.WebControls.Label lblSSOPublicCert;
        protected global::System.Web.UI.HtmlControls.HtmlInputButton btnShowCert;
        protected global::System.Web.UI.WebControls.Button btnDownloadCert;
        protected global::System.Web.UI.WebControls.Button btnRenewCert;
        protected global::System.Web.UI.WebControls.Label lblThumbPrint;
        protected global::System.Web.UI.WebControls.TextBox tbxThumbPrint;
        protected global::System.Web.UI.WebControls.TextBox tbxCert;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl btnCopy;
        protected global::System.Web.UI.WebControls.Label lblLoginCopied;
        protected global::System.Web.UI.WebControls.Label lblpdivSecureSSOSettings;
        protected global::System.Web.UI.WebControls.Label lblUserAuth;
        protected global::System.Web.UI.WebControls.DropDownList ddlUserAuthType;
        protected global::System.Web.UI.HtmlControls.HtmlTableRow trEndpoint1FA1;
        protected global::System.Web.UI.WebControls.Label lblUserAuthEndPoint;
        protected global::System.Web.UI.WebControls.TextBox tbxUserAuthEndPoint;
        protected global::System.Web.UI.WebControls.ImageButton ImageCheckAuthDir;
        protected global::System.Web.UI.HtmlControls.HtmlTableRow trEndpoint2FA1;
        protected global::System.Web.UI.WebControls.Label lbl2FAAuthEndPoint;
        protected global::System.Web.UI.WebControls.TextBox tbx2FAAuthEndPoint;
        protected global::System.Web.UI.WebControls.ImageButton ImageCheck2FAAuthDir;
        protected global::System.Web.UI.WebControls.Label lblpdivSSOApps;
        protected global::System.Web.UI.WebControls.LinkButton hplNewCustomApp;
        protected global::EO.Web.Grid GridApps;
        protected global::EO.Web.ScriptEvent scriptEventCommand;
        protected global::System.Web.UI.WebControls.Button btnAction;
        protected global::System.Web.UI.WebControls.Button btnClose;
        protected global::EO.Web.Dialog dlgConfirmCertRenew;
        protected global::System.Web.UI.WebControls.Button btnConfirm;
        protected global::System.Web.UI.WebControls.Button btnCancel;
        protected global::System.Web.UI.WebControls.Image iconurl;
        protected global::System.Web.UI.WebControls.Label lblMessage;
        protected global::EO.Web.Dialog dlgDeleteCustomApp;
        protected global::System.Web.UI.WebControls.Button btnConfirmDelete;
        protected global::System.Web.UI.WebControls.Button btnCancelDelete;
        protected global::System.Web.UI.WebControls.Image imgDeleteIcon;
        protected global::System.Web.UI.WebControls.Label lblDeleteMessage;
    }
}
