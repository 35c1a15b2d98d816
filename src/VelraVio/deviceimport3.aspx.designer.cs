using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace VelraVio
{
    public partial class deviceimport3
    {
        protected HtmlForm form1;
        protected Label lblPageHeader;
        protected Label lblClient;
        protected DropDownList ddlClientData;
        protected Label lblManufacturer;
        protected DropDownList ddlManufacturerData;
        protected Label lblDevice_Type;
        protected DropDownList ddlDevice_TypeData;
        protected Label lblOTP_Type;
        protected DropDownList ddlOTP_TypeData;
        protected Label lblOTP_HmacSha;
        protected DropDownList ddlOTP_HmacSha;
        protected Label lblOTP_Length;
        protected DropDownList ddlOTP_LengthData;
        protected Label lblOTP_Window_Size;
        protected TextBox tbxOTP_Window_SizeData;
        protected HtmlTableRow trDrift;
        protected Label lblOTP_Drift;
        protected TextBox tbxOTP_Drift;
        protected Label lblDeviceStatus;
        protected DropDownList ddlDeviceStatusData;
        protected Label lblTokenAlias;
        protected TextBox tbxTokenAlias;
        protected Label lblAddtionalComments;
        protected TextBox tbxAddtionalComments;
        protected Button btnAction;
        protected Button btnClose;
    }
}
