namespace VelraVio
{
    public partial class BatchDetail
    {
        protected global::System.Web.UI.UpdateProgress UpdateProgress2;
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.ScriptManager ScriptManager1;
        protected global::System.Web.UI.UpdatePanel UpdatePanel;
        protected global::System.Web.UI.WebControls.PlaceHolder phErrorMsgBoxLocal;
        protected global::System.Web.UI.WebControls.Label lblPageHeader;
        protected global::System.Web.UI.WebControls.HyperLink hplNewBatch;
        protected global::System.Web.UI.WebControls.LinkButton btlSave;
        protected global::System.Web.UI.WebControls.LinkButton btlClose;
        protected global::System.Web.UI.WebControls.Label lblClient;
        protected global::System.Web.UI.WebControls.DropDownList ddlClientData;
        protected global::System.Web.UI.WebControls.Label lblDescription;
        protected global::System.Web.UI.WebControls.TextBox tbxDescriptionData;
        protected global::System.Web.UI.WebControls.Label lblComments;
        protected global::System.Web.UI.WebControls.TextBox tbxCommentsData;
        protected global::System.Web.UI.WebControls.Label lblBatch_Total;
        protected global::System.Web.UI.WebControls.TextBox tbxBatch_TotalData;
        protected global::System.Web.UI.WebControls.Label lblCreated_On;
        protected global::System.Web.UI.WebControls.TextBox tbxCreated_OnData;
        protected global::System.Web.UI.WebControls.Label lblLast_Updated;
        protected global::System.Web.UI.WebControls.TextBox tbxLast_UpdatedData;
        protected global::System.Web.UI.WebControls.Label lblLast_Updated_By;
        protected global::System.Web.UI.WebControls.TextBox tbxLast_Updated_ByData;
        protected global::System.Web.UI.WebControls.Button btnAction;
        protected global::System.Web.UI.WebControls.Button btnActionClose;
        protected global::System.Web.UI.WebControls.Label lblGroupHeaderDevice;
        protected global::System.Web.UI.WebControls.LinkButton hplNew;
        protected global::System.Web.UI.WebControls.LinkButton hplDeleteSelected;
        protected global::EO.Web.Grid Grid1;
        protected global::EO.Web.ScriptEvent scriptEventCommand;
        protected global::EO.Web.Dialog Dialog1;
        protected global::System.Web.UI.WebControls.Button btnConfirm;
        protected global::System.Web.UI.WebControls.Button btnCancel;
        protected global::System.Web.UI.WebControls.Image iconurl;
        protected global::System.Web.UI.WebControls.Label lblMessage;
    }
}
