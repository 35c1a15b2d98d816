/*
 * Lets a super admin on a hosted install edit the welcome email subject and body for each license
 * type, stored as text files on the web server. Page_Load turns away other users. On the first
 * request it fills the labels and the license-type list, then loads the yearly subscription
 * template. Changing the dropdown or pressing Cancel reloads both files for the selected type.
 * Save writes the body first, then the subject. Each file name is the license type's
 * EmailTemplateName plus "_welcome_body.txt" or "_welcome_subject.txt".
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;

namespace VelraVio
{
    public partial class Clientsetupwizardeditemailtemplate : spCommonPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // The session check runs first, before the role test below reads m_ospSession.
            CheckSession(this.GetType().Name);

            // Access needs both a super-admin user and a hosted install; failing either writes an
            // audit entry and redirects to home.aspx.
            if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) || !m_ospSession.HostedInstall)
            {
                WriteRoleViolationAudit(this.GetType().Name, string.Empty);
                Response.Redirect("home.aspx");
                return;
            }

            if (!IsPostBack)
            {
                lblPageHeader.Text = GetSystemMessage("ClientSetupWizardEmailTemplateHeader");

                lblLicenseTypeHeader.Text = GetSystemMessage("ClientSetupWizardEmailTemplateLicenseTypeHeader");
                lblLicenseType.Text = GetSystemMessage("ClientSetupWizardEmailTemplateLicenseTypeText") + ":";

                lblSubject.Text = GetSystemMessage("ClientSetupWizardEmailTemplateSubjectText");
                lblBody.Text = GetSystemMessage("ClientSetupWizardEmailTemplateBodyText");

                btnSave.Text = GetSystemMessage("ClientSetupWizardEmailTemplateSaveButtonText");
                btnCancel.Text = GetSystemMessage("ClientSetupWizardEmailTemplateCancelButtonText");

                ddlLicenseType.PopulateLicenseType();

                // The first load reads the SubscriptionYearly template directly, not the
                // dropdown's selected value.
                LoadBody(LicenseType.SubscriptionYearly.Id);

                LoadSubject(LicenseType.SubscriptionYearly.Id);
            }

            // Runs on every request, postbacks included, so the title and tab are set each time.
            SetPageTitle();
        }

        /// <summary>
        /// Cancel discards unsaved edits by rereading both files for the currently selected license
        /// type.
        /// </summary>
        protected void btnCancel_Click(object sender, EventArgs e)
        {
            LoadEmailTemplate();
        }

        protected void btnSave_Click(object sender, EventArgs e)
        {
            var licenseTypeId = ddlLicenseType.SelectedValue.ToInt32();

            // The subject is written only if the body write reported no error. The success toast
            // appears only when both writes succeed; each save method shows its own error toast.
            var errorMsg = SaveBody(licenseTypeId);
            if (errorMsg.IsNullOrEmpty())
            {
                errorMsg = SaveSubject(licenseTypeId);
            }

            if (errorMsg.IsNullOrEmpty())
            {
                AddToastSuccessMessage(this.Page, this.GetType(), GetSystemMessage("ClientSetupWizardEmailTemplateSaveSucceeded"));
            }
        }

        protected void ddlLicenseType_SelectedIndexChanged(object sender, EventArgs e)
        {
            LoadEmailTemplate();
        }

        private void LoadBody(int licenseTypeId)
        {
            tbxBody.Text = SyleLioTextFileUtility.ReadWebServerFile(Request, LicenseType.Find(licenseTypeId).EmailTemplateName + "_welcome_body.txt");
        }

        private void LoadEmailTemplate()
        {
            var licenseTypeId = ddlLicenseType.SelectedValue.ToInt32();

            LoadBody(licenseTypeId);

            LoadSubject(licenseTypeId);
        }

        private void LoadSubject(int licenseTypeId)
        {
            tbxSubject.Text = SyleLioTextFileUtility.ReadWebServerFile(Request, LicenseType.Find(licenseTypeId).EmailTemplateName + "_welcome_subject.txt");
        }

        private string SaveBody(int licenseTypeId)
        {
            var errorMsg = string.Empty;

            // The text box content is trimmed before writing; an empty errorMsg from the write
            // counts as success.
            SyleLioTextFileUtility.WriteWebServerFile(Request, LicenseType.Find(licenseTypeId).EmailTemplateName + "_welcome_body.txt", tbxBody.Text.Trim(), out errorMsg);

            if (!errorMsg.IsNullOrEmpty())
            {
                AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientSetupWizardEmailTemplateSaveBodyFailed"));
            }

            return errorMsg;
        }

        private string SaveSubject(int licenseTypeId)
        {
            var errorMsg = string.Empty;

            SyleLioTextFileUtility.WriteWebServerFile(Request, LicenseType.Find(licenseTypeId).EmailTemplateName + "_welcome_subject.txt", tbxSubject.Text.Trim(), out errorMsg);

            if (!errorMsg.IsNullOrEmpty())
            {
                AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientSetupWizardEmailTemplateSaveSubjectFailed"));
            }

            return errorMsg;
        }

        private void SetPageTitle()
        {
            SetCurrentTab(NavigationTabs.m_ClientTab, NavigationTabs.m_ClientTabNew, null);
            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("ClientSetupWizardEmailTemplateHeader");
            hplBack.Text = GetSystemMessage("GEN_ButtonClose");
        }
    }
}
