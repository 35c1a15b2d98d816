namespace BellaFen
{
    public partial class Main
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;
        protected global::System.Web.UI.HtmlControls.HtmlLink PageTitleIcon;
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.ScriptManager ScriptManager1;
        protected global::System.Web.UI.WebControls.Label lblLeftContent;
        protected global::System.Web.UI.WebControls.Label lblTokenCount;
        protected global::System.Web.UI.WebControls.Menu Menu1;
        protected global::System.Web.UI.WebControls.Button btnNew;
        protected global::System.Web.UI.WebControls.Button btnNewFidoU2F;
        protected global::System.Web.UI.WebControls.Button btnOffline;
        protected global::System.Web.UI.WebControls.Button btnRefreshTokenList;
        protected global::System.Web.UI.WebControls.Button btnDisable;
        protected global::System.Web.UI.WebControls.Button btnAction;
        protected global::System.Web.UI.WebControls.Button btnDeleteToken;
        protected global::System.Web.UI.HtmlControls.HtmlInputButton btnEnroll;
        protected global::System.Web.UI.WebControls.Button btnDeleteKey;
        protected global::System.Web.UI.WebControls.Button btnSyncToken;
        protected global::System.Web.UI.WebControls.Button btnChangePassword;
        protected global::System.Web.UI.WebControls.Button btnLogout;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divMessageBar;
        protected global::System.Web.UI.WebControls.PlaceHolder phErrorMsgBox;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divErrorMsgBox;
        protected global::System.Web.UI.WebControls.Label lblErrorMsgBoxLabel;
        protected global::System.Web.UI.WebControls.HiddenField hdnTokenIndex;
        protected global::System.Web.UI.WebControls.Label lblPageHeader;
        protected global::System.Web.UI.WebControls.Label lblDeviceType;
        protected global::System.Web.UI.WebControls.TextBox tbxDeviceType;
        protected global::System.Web.UI.HtmlControls.HtmlTableRow trTokenInfo;
        protected global::System.Web.UI.WebControls.Label lblTokenId;
        protected global::System.Web.UI.WebControls.TextBox tbxTokenId;
        protected global::System.Web.UI.WebControls.Label lblOTP_Type;
        protected global::System.Web.UI.WebControls.TextBox tbxOTP_TypeData;
        protected global::System.Web.UI.HtmlControls.HtmlTableRow trFidoInfo;
        protected global::System.Web.UI.WebControls.Label lblSecretKeyName;
        protected global::System.Web.UI.WebControls.TextBox tbxSecretKeyName;
        protected global::System.Web.UI.HtmlControls.HtmlTableRow trFidoName;
        protected global::System.Web.UI.WebControls.Label lblFidoTokenName;
        protected global::System.Web.UI.WebControls.TextBox tbxFidoTokenName;
        protected global::System.Web.UI.WebControls.Label lblDeviceStatus;
        protected global::System.Web.UI.WebControls.TextBox tbxDeviceStatusData;
        protected global::System.Web.UI.HtmlControls.HtmlTableRow trActivationInfo;
        protected global::System.Web.UI.WebControls.Label lblActivationStatus;
        protected global::System.Web.UI.WebControls.TextBox tbxActivationStatus;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divFidoApps;
        protected global::EO.Web.Grid Grid1;
        protected global::EO.Web.ScriptEvent scriptEventCommand;
        protected global::System.Web.UI.WebControls.Label lblCopy;
        protected global::System.Web.UI.WebControls.Label lblBuild;
        protected global::EO.Web.Dialog DeleteDialog;
        protected global::System.Web.UI.WebControls.Button btnConfirm;
        protected global::System.Web.UI.WebControls.Button btnCancel;
        protected global::System.Web.UI.WebControls.Image iconurl;
        protected global::System.Web.UI.WebControls.Label lblMessage;
        protected global::EO.Web.Dialog dlgSecurityKeyName;
        protected global::System.Web.UI.WebControls.Button btnSetSecurityKeyName;
        protected global::System.Web.UI.WebControls.Label lblEnterSecurityKeyName;
        protected global::System.Web.UI.WebControls.TextBox tbxSecurityKeyName;
        protected global::System.Web.UI.WebControls.HiddenField hdnFidoTokenId;
    }
}
