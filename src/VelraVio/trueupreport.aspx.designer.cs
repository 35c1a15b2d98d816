namespace VelraVio {
    
    
    public partial class trueupreport : VelraVio.spCommonPage {
        protected global::System.Web.UI.HtmlControls.HtmlForm frmTrueUpReportGenerator;
        
        protected global::System.Web.UI.WebControls.Label Label2;
        
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divTrueUpReportGenerator;
        
        protected global::System.Web.UI.WebControls.Label lblAccountSelectionHeader;
        
        protected global::System.Web.UI.HtmlControls.HtmlTableRow trAdmin;
        
        protected global::System.Web.UI.WebControls.Label lblClient;
        
        protected global::System.Web.UI.WebControls.DropDownList ddlClient;
        
        protected global::System.Web.UI.WebControls.Label lblAccountDetails;
        
        protected global::System.Web.UI.WebControls.Label lblMaxUsersLicensed;
        
        protected global::System.Web.UI.WebControls.TextBox tbxMaxUsersLicensed;
        
        protected global::System.Web.UI.WebControls.Label lblAccountExpiration;
        
        protected global::EO.Web.DatePicker dtPickerStart;
        
        protected global::System.Web.UI.WebControls.Label lblReportOptions;
        
        protected global::System.Web.UI.WebControls.Label lblIncludeNewUsers;
        
        protected global::System.Web.UI.WebControls.CheckBox chkIncludeNewUsers;
        
        protected global::System.Web.UI.WebControls.Label lblIncludeExistingUsers;
        
        protected global::System.Web.UI.WebControls.CheckBox chkIncludeExistingUsers;
        
        protected global::System.Web.UI.WebControls.Label lblIncludeDisabledUsers;
        
        protected global::System.Web.UI.WebControls.CheckBox chkIncludeDisabledUsers;
        
        protected global::System.Web.UI.WebControls.Label Label1;
        
        protected global::System.Web.UI.WebControls.TextBox tbxMonthlyFee;
        
        protected global::System.Web.UI.WebControls.Label lblColumnOptions;
        
        protected global::System.Web.UI.HtmlControls.HtmlTable tblColumnOptions;
        
        protected global::System.Web.UI.WebControls.Label lblIncludeLoginName;
        
        protected global::System.Web.UI.WebControls.CheckBox chkIncludeLoginName;
        
        protected global::System.Web.UI.WebControls.Label lblIncludeUserRole;
        
        protected global::System.Web.UI.WebControls.CheckBox chkIncludeUserRole;
        
        protected global::System.Web.UI.WebControls.Label lblIncludeCreatedDate;
        
        protected global::System.Web.UI.WebControls.CheckBox chkIncludeCreatedDate;
        
        protected global::System.Web.UI.WebControls.Label lblIncludeLastLoginDate;
        
        protected global::System.Web.UI.WebControls.CheckBox chkIncludeLastLoginDate;
        
        protected global::System.Web.UI.WebControls.Label lblIncludeUsername;
        
        protected global::System.Web.UI.WebControls.CheckBox chkIncludeUsername;
        
        protected global::System.Web.UI.WebControls.Label lblIncludeDisabledDate;
        
        protected global::System.Web.UI.WebControls.CheckBox chkIncludeDisabledDate;
        
        protected global::System.Web.UI.WebControls.Label lblIncludeProratedMonths;
        
        protected global::System.Web.UI.WebControls.CheckBox chkIncludeProratedMonths;
        
        protected global::System.Web.UI.WebControls.Button btnDownload;
    }
}
