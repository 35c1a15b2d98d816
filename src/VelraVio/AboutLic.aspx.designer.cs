namespace VelraVio
{
    public partial class AboutLic
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.Label lblPageHeader;
        protected global::System.Web.UI.WebControls.Label lblNewLicense;
        protected global::System.Web.UI.WebControls.TextBox tbxLicenseData;
        protected global::System.Web.UI.WebControls.Label pdivLicDetails;
        protected global::System.Web.UI.WebControls.Label lblStatus;
        protected global::System.Web.UI.WebControls.Label tbxStatus;
        protected global::System.Web.UI.WebControls.Label lblLicenseVersion;
        protected global::System.Web.UI.WebControls.Label tbxLicenseVersion;
        protected global::System.Web.UI.WebControls.Label lblLicenseHosted;
        protected global::System.Web.UI.WebControls.Label lblLicenseType;
        protected global::System.Web.UI.WebControls.Label lblSSOAlllowed;
        protected global::System.Web.UI.WebControls.CheckBox cbxSSOAlllowed;
        protected global::System.Web.UI.WebControls.Label lblCommunity;
        protected global::System.Web.UI.WebControls.CheckBox cbxCommunity;
        protected global::System.Web.UI.WebControls.Label lblMaxUsers;
        protected global::System.Web.UI.WebControls.Label tbxMaxUsers;
        protected global::System.Web.UI.WebControls.Label lblExpirationDate;
        protected global::System.Web.UI.WebControls.Label tbxExpirationDate;
        protected global::System.Web.UI.WebControls.Label lblUsage;
        protected global::System.Web.UI.WebControls.Label tbxUsage;
        protected global::System.Web.UI.WebControls.Label lblUserData;
        protected global::System.Web.UI.WebControls.Label tbxUserData;
        protected global::System.Web.UI.WebControls.Label lblCurrentHost;
        protected global::System.Web.UI.WebControls.Label tbxCurrentHost;
        protected global::System.Web.UI.WebControls.Label lblJsonDetailsTitle;
        protected global::System.Web.UI.WebControls.Label lblJsonEdition;
        protected global::System.Web.UI.WebControls.Label tbxJsonEdition;
        protected global::System.Web.UI.WebControls.Label lblJsonProductVersion;
        protected global::System.Web.UI.WebControls.Label tbxJsonProductVersion;
        protected global::System.Web.UI.WebControls.Label lblJsonMaxTokens;
        protected global::System.Web.UI.WebControls.Label tbxJsonMaxTokens;
        protected global::System.Web.UI.WebControls.Label lblJsonComponents;
        protected global::System.Web.UI.WebControls.Label tbxJsonComponents;
        protected global::System.Web.UI.WebControls.Label lblJsonPlatforms;
        protected global::System.Web.UI.WebControls.Label tbxJsonPlatforms;
        protected global::System.Web.UI.WebControls.Label lblJsonCompanyName;
        protected global::System.Web.UI.WebControls.Label tbxJsonCompanyName;
        protected global::System.Web.UI.WebControls.Label lblJsonContact;
        protected global::System.Web.UI.WebControls.Label tbxJsonContact;
        protected global::System.Web.UI.WebControls.Label lblJsonEmail;
        protected global::System.Web.UI.WebControls.Label tbxJsonEmail;
        protected global::System.Web.UI.WebControls.Button btnAction;
        protected global::System.Web.UI.WebControls.Button btnSave;
        protected global::System.Web.UI.WebControls.Button btnActionClose;
    }
}
