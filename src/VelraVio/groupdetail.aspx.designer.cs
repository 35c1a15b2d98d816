namespace VelraVio
{
  public partial class GroupDetail
  {
    protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    protected global::System.Web.UI.ScriptManager ScriptManager1;
    protected global::System.Web.UI.UpdatePanel UpdatePanel;
    protected global::System.Web.UI.WebControls.PlaceHolder phErrorMsgBoxLocal;
    protected global::System.Web.UI.WebControls.Label lblPageHeader;
    protected global::System.Web.UI.WebControls.HyperLink hplNewGroup;
    protected global::System.Web.UI.WebControls.LinkButton btlSave;
    protected global::System.Web.UI.WebControls.LinkButton btlClose;
    protected global::System.Web.UI.WebControls.Label lblGroupName;
    protected global::System.Web.UI.WebControls.TextBox tbxGroupName;
    protected global::System.Web.UI.WebControls.Label lblDescription;
    protected global::System.Web.UI.WebControls.TextBox tbxDescriptionData;
    protected global::System.Web.UI.WebControls.Label lblActiveDirectoryGroup;
    protected global::System.Web.UI.WebControls.TextBox tbxActiveDirectoryGroup;
    protected global::System.Web.UI.WebControls.Label lblActiveDirectoryEndPoint;
    protected global::System.Web.UI.WebControls.TextBox tbxActiveDirectoryEndPoint;
    protected global::System.Web.UI.WebControls.Label lblBatch_Total;
    protected global::System.Web.UI.WebControls.TextBox tbxBatch_TotalData;
    protected global::System.Web.UI.WebControls.Button btnAction;
    protected global::System.Web.UI.WebControls.Button btnActionClose;
    protected global::System.Web.UI.WebControls.Button btnAdSync;
    protected global::System.Web.UI.WebControls.Label lblGroupHeaderDevice;
    protected global::System.Web.UI.WebControls.Label lblAssignedUser;
    protected global::System.Web.UI.WebControls.DropDownList ddlUserFilterComparator;
    protected global::System.Web.UI.WebControls.TextBox tbxAssignedUser;
    protected global::System.Web.UI.WebControls.ImageButton btnFindUser;
    protected global::System.Web.UI.WebControls.Label lblOnlyShowMembersOfThisGroup;
    protected global::System.Web.UI.WebControls.CheckBox chkOnlyShowMembers;
    protected global::EO.Web.Grid GridApps;
    protected global::EO.Web.ScriptEvent scriptEvent1;
  }
}
