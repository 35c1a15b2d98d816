/*
 * Lets an administrator paste license text, verify it and store it. Page_Load checks access:
 * admins only, and in a hosted install super admins only. It then localizes captions and hides the
 * details panel on every request. Web Forms runs Page_Load before button click handlers, so the
 * verify handler can turn the panel back on within the same postback. Verifying parses the pasted
 * text into the license object from WebUtil.GetLicenseFile, fills the read-only fields and enables
 * Update only on success. Update writes the same text without parsing it again here.
 */
using System;
using System.Net;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using SyleLioClassLib;

namespace VelraVio
{
    public partial class AboutLic : spCommonPage
    {
        /// <summary>
        /// Set false by every Page_Load and true only when ReadLicenseFileText parses the pasted
        /// text, so the details panel shows only on the postback that verified it.
        /// </summary>
        public bool ShowLicenseInfo;
        /// <summary>
        /// True only for a version 2 license whose LicenseData is present. It is set false after
        /// any other successful verify and keeps its default false on requests that never reach a
        /// successful parse.
        /// </summary>
        public bool ShowJsonLicenseDetails { get; set; }

        protected void Page_Load(object sender, EventArgs e)
        {
            // CheckSession receives the admin role list; the check below narrows hosted installs
            // further to super admins.
            CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());
            SetCurrentTab(NavigationTabs.m_HomeTab, NavigationTabs.m_HomeTabAbout);
            if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) && m_ospSession.HostedInstall)
            {
                // The refused access is audited before the redirect, and return stops the rest of
                // the page setup.
                WriteRoleViolationAudit(GetType().Name, string.Empty);
                Response.Redirect("home.aspx");
                return;
            }

            btnAction.Text = GetSystemMessage("GEN_ButtonVerifyLicense");
            btnSave.Text = GetSystemMessage("GEN_ButtonUpdate");
            btnActionClose.Text = GetSystemMessage("GEN_ButtonClose");
            lblNewLicense.Text = GetSystemMessage("frmTitleUpdateLicense_aspxLabelLicenseFile");
            pdivLicDetails.Text = GetSystemMessage("frmTitleUpdateLicense_aspxpdivLicdetails");
            SetPageTitle();
            lblNewLicense.ForeColor = System.Drawing.Color.Black;
            // Runs on postbacks too, so Update is drawn grey on each request until a verify in the
            // same request succeeds.
            ShowLicenseDetails(false);
        }

        protected void btnAction_Click(object sender, EventArgs e)
        {
            ReadLicenseFileText();
        }

        protected void btnAction_Close(object sender, EventArgs e)
        {
            Response.Redirect("about.aspx", false);
        }

        protected void btnAction_Save(object sender, EventArgs e)
        {
            SaveLicenseFile();
        }

        private void ReadLicenseFileText()
        {
            // Reset first, so a failed parse leaves the details hidden and Update disabled.
            ShowLicenseDetails(false);
            btnSave.Enabled = false;
            MfaServerLicense licFile = WebUtil.GetLicenseFile();
            // Empty input gets the no-license message. It is tested before parsing, so
            // ParseLicenseFile never sees an empty string.
            if (tbxLicenseData.Text.IsNullOrEmpty())
            {
                GetSystemMessage("frmTitleUpdateLicense_aspxLabelMsgInvalidLicenseFile");
                lblNewLicense.ForeColor = System.Drawing.Color.Red;
                DisplayFormErrorMsg(GetSystemMessage("frmTitleUpdateLicense_aspxLabelMsgNoLicenseFile"), System.Drawing.Color.Red, null);
            }
            else if (!licFile.ParseLicenseFile(tbxLicenseData.Text))
            {
                lblNewLicense.ForeColor = System.Drawing.Color.Red;
                // The message template's %1 is replaced with the parser's LastError.
                DisplayFormErrorMsg(GetSystemMessage("frmTitleUpdateLicense_aspxLabelMsgInvalidLicenseFile").Replace("%1", licFile.LastError), System.Drawing.Color.Red, null);
            }
            else
            {
                ShowLicenseDetails(true);
                btnSave.Enabled = true;
                tbxStatus.Text = licFile.LicenseStatus.ToString();
                // Version 1 reads Legacy and any other number reads JSON; for example, 2 gives "v2
                // (JSON)".
                tbxLicenseVersion.Text = $"v{licFile.LicenseVersion} ({(licFile.LicenseVersion == 1 ? "Legacy" : "JSON")})";
                cbxCommunity.Checked = licFile.CommunityEdition;
                lblLicenseType.Text = licFile.HostedInstall ? "Multi Tenant" : "Single Tenant";
                tbxExpirationDate.Text = licFile.ExpirationDate.ToShortDateString();
                // A MaxUsers of zero or less is shown as 99,999,999, while 250 shows as 250.
                tbxMaxUsers.Text = licFile.MaxUsers > 0 ? licFile.MaxUsers.ToString() : "99,999,999";
                // DaysUsed of 0 shows the no-limit text. Otherwise the template gets remaining and
                // total days; for example, MaxDays 30 and DaysUsed 12 pass 18 and 30.
                tbxUsage.Text = licFile.DaysUsed == 0 ? GetSystemMessage("frmTitleAbout_aspxLabelUsageStatementNoLimit") : string.Format(GetSystemMessage("frmTitleAbout_aspxLabelUsageStatement"), licFile.MaxDays - licFile.DaysUsed, licFile.MaxDays);
                tbxUserData.Text = licFile.HasUserData ? licFile.UserData : GetSystemMessage("frmTitleAbout_aspxMsgNoUserData");
                // The machine name is kept in the field, so IsLicensedHost below checks the same
                // host that is displayed.
                tbxCurrentHost.Text = Dns.GetHostName();

                // Populate JSON license details if available
                if (licFile.LicenseVersion == 2 && licFile.LicenseData != null)
                {
                    ShowJsonLicenseDetails = true;

                    if (licFile.LicenseData.Product != null)
                    {
                        tbxJsonEdition.Text = licFile.LicenseData.Product.Edition ?? "N/A";
                        tbxJsonProductVersion.Text = licFile.LicenseData.Product.Version ?? "N/A";
                        // A MaxTokens of zero or less reads Unlimited.
                        tbxJsonMaxTokens.Text = licFile.LicenseData.Product.MaxTokens > 0 ? licFile.LicenseData.Product.MaxTokens.ToString() : "Unlimited";
                        // Lists are joined with comma and space, so [A, B] gives "A, B"; a null or
                        // empty list gives N/A.
                        if (licFile.LicenseData.Product.ComponentList != null && licFile.LicenseData.Product.ComponentList.Length > 0)
                            tbxJsonComponents.Text = string.Join(", ", licFile.LicenseData.Product.ComponentList);
                        else
                            tbxJsonComponents.Text = "N/A";
                        if (licFile.LicenseData.Product.PlatformList != null && licFile.LicenseData.Product.PlatformList.Length > 0)
                            tbxJsonPlatforms.Text = string.Join(", ", licFile.LicenseData.Product.PlatformList);
                        else
                            tbxJsonPlatforms.Text = "N/A";
                    }
                    if (licFile.LicenseData.Company != null)
                    {
                        tbxJsonCompanyName.Text = licFile.LicenseData.Company.Name ?? "N/A";
                        tbxJsonContact.Text = licFile.LicenseData.Company.Contact ?? "N/A";
                        tbxJsonEmail.Text = licFile.LicenseData.Company.Email ?? "N/A";
                    }
                    else
                    {
                        tbxJsonCompanyName.Text = "N/A";
                        tbxJsonContact.Text = "N/A";
                        tbxJsonEmail.Text = "N/A";
                    }
                }
                else
                {
                    ShowJsonLicenseDetails = false;
                }

                // A parsed license on a host it does not cover is still shown, but in red, and
                // Update stays enabled either way. The wording depends on whether the license
                // carries user data.
                if (!licFile.IsLicensedHost(tbxCurrentHost.Text))
                {
                    var msg = licFile.HasUserData ? GetSystemMessage("frmTitleUpdateLicense_aspxMsgLicenseHostIsNotValid") : GetSystemMessage("frmTitleUpdateLicense_aspxMsgLicenseHostIsNotValidNoUserData");
                    lblNewLicense.ForeColor = System.Drawing.Color.Red;
                    DisplayFormErrorMsg(msg, System.Drawing.Color.Red, null);
                }
                else
                {
                    lblNewLicense.ForeColor = System.Drawing.Color.Blue;
                    DisplayFormErrorMsg(GetSystemMessage("frmTitleUpdateLicense_aspxMsgLicenseHostIsValid"), System.Drawing.Color.Blue, null);
                }
            }
        }

        private void SaveLicenseFile()
        {
            // Writes the pasted text as given; this method does not parse it first. On success it
            // sets no message.
            MfaServerLicense licFile = WebUtil.GetLicenseFile();
            if (tbxLicenseData.Text.IsNullOrEmpty())
            {
                lblNewLicense.ForeColor = System.Drawing.Color.Red;
                DisplayFormErrorMsg(GetSystemMessage("frmTitleUpdateLicense_aspxLabelMsgNoLicenseFile"), System.Drawing.Color.Red, null);
            }
            else if (!licFile.WriteLicenseFile(tbxLicenseData.Text))
            {
                lblNewLicense.ForeColor = System.Drawing.Color.Red;
                DisplayFormErrorMsg(GetSystemMessage("frmTitleUpdateLicense_aspxLabelMsgInvalidLicenseFile").Replace("%1", licFile.LastError), System.Drawing.Color.Red, null);
            }
        }

        private void SetPageTitle()
        {
            var pageTitle = GetSystemMessage("frmTitleUpdateLicense_aspx");
            // The browser title is the prefix, " :: " and the page title; the header shows only
            // the page title.
            Title = GetSystemMessage("frmTitlePrefix") + " :: " + pageTitle;
            lblPageHeader.Text = pageTitle;
        }

        /// <summary>
        /// Sets the flag the page uses for the details panel and colours Update white or grey to
        /// match. It does not change btnSave.Enabled.
        /// </summary>
        private void ShowLicenseDetails(bool on)
        {
            ShowLicenseInfo = on;
            btnSave.ForeColor = on ? System.Drawing.Color.White : System.Drawing.Color.Gray;
        }
    }
}
