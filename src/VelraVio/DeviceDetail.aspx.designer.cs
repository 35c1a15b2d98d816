namespace VelraVio
{
    public partial class DeviceDetail
    {
        protected global::System.Web.UI.WebControls.PlaceHolder phErrorMsgBoxLocal;

        protected global::System.Web.UI.WebControls.Label lblPageHeader;

        protected global::System.Web.UI.WebControls.PlaceHolder phDeviceLinks;

        protected global::System.Web.UI.WebControls.LinkButton hplCheckOtp;

        protected global::System.Web.UI.WebControls.LinkButton hplResync;

        protected global::System.Web.UI.WebControls.LinkButton hplTempOtp;

        protected global::System.Web.UI.WebControls.LinkButton hplAssign;

        protected global::System.Web.UI.WebControls.LinkButton hplMove;

        protected global::System.Web.UI.WebControls.LinkButton hplDuplicate;

        protected global::System.Web.UI.WebControls.LinkButton hplCardPrint;

        protected global::System.Web.UI.WebControls.Label lblPrinted_Serial_Number;

        protected global::System.Web.UI.WebControls.TextBox tbxPrinted_Serial_NumberData;

        protected global::System.Web.UI.WebControls.Label lblDevice_Type;

        protected global::System.Web.UI.WebControls.DropDownList ddlDevice_TypeData;

        protected global::System.Web.UI.WebControls.Label lblOTP_Type;

        protected global::System.Web.UI.WebControls.DropDownList ddlOTP_TypeData;

        protected global::System.Web.UI.WebControls.Label lblOTP_HmacSha;

        protected global::System.Web.UI.WebControls.DropDownList ddlOTP_HmacSha;

        protected global::System.Web.UI.WebControls.Label lblOTP_Length;

        protected global::System.Web.UI.WebControls.DropDownList ddlOTP_LengthData;

        protected global::System.Web.UI.WebControls.Label lblOTP_Window_Size;

        protected global::System.Web.UI.WebControls.TextBox tbxOTP_Window_SizeData;

        protected global::System.Web.UI.HtmlControls.HtmlTableRow trDrift;

        protected global::System.Web.UI.WebControls.Label lblOTP_Drift;

        protected global::System.Web.UI.WebControls.TextBox tbxOTP_Drift;

        protected global::System.Web.UI.HtmlControls.HtmlTableRow trSecretKey;

        protected global::System.Web.UI.WebControls.Label lblSecretKey;

        protected global::System.Web.UI.WebControls.TextBox tbxSecretKeyData;

        protected global::System.Web.UI.WebControls.Label lblDeviceStatus;

        protected global::System.Web.UI.WebControls.DropDownList ddlDeviceStatusData;

        protected global::System.Web.UI.WebControls.Label lblPartnerUserName;

        protected global::System.Web.UI.WebControls.DropDownList ddlAssigned_Partner_User_IdData;

        protected global::System.Web.UI.WebControls.Button btnAction;

        protected global::System.Web.UI.WebControls.Button btnActionClose;
    }
}
