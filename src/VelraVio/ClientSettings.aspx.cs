/*
 * Code-behind for a web form where administrators view and edit one tenant's settings row: limits,
 * expiration, lockout thresholds, directory authentication, time zone, OTP lifetimes, event
 * spooling flags and a set of tenant-specific options. On first load, Page_Load picks the partner
 * id, stores it in view state and calls SetDataFields, which loads or creates the row and fills
 * the form through SetControls and SetTenantSpecificControls. On postback the id comes back from
 * view state. The update button then reads the row again, lets GetControls and
 * GetTenantSpecificControls validate the inputs, copy them into the row and build an audit text,
 * and saves the row and writes an audit record. Throughout, two session facts decide which inputs
 * are enabled and read: whether the user is a super admin and whether the install is hosted.
 */
using System;
using System.Linq;
using SyleLioClassLib;
using System.Drawing;
using EO.Web;
using System.Threading;
using System.Web.UI;
using System.Web.UI.WebControls;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using Util = SyleLioClassLib.Util;
using Constants = SyleLioClassLib.Constants;

namespace VelraVio
{
    public partial class ClientSettings : spCommonPage
    {
        /// <summary>
        /// Partner whose settings this request works on. A page instance lives for one request, so
        /// Page_Load sets it on every request: from the session on first load, and from view state
        /// on postback. It stays -1 only on the redirect path for a super admin with no partner
        /// filter.
        /// </summary>
        private int _partnerId = -1;
        protected void Page_Load(object sender, EventArgs e)
        {
            // The session and role check comes before any control is touched. It is given the
            // page's type name and the admin role list.
            CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());
            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleClientSettings_aspx");
            // Super admins see the client tab highlighted and other admins see the home tab. Both
            // get the same sub-tab.
            SetCurrentTab(SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) ? NavigationTabs.m_ClientTab : NavigationTabs.m_HomeTab, NavigationTabs.m_ClientTabUpdateSettings);

            lblPageHeader.Text = GetSystemMessage("GEN_LabelSettings");
            // Label texts are set only on the first load. On postbacks they come back through view
            // state, which matters because GetControls writes these label texts into the audit
            // string.
            if (!IsPostBack)
            {
                lblExpiration_Date.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelExpirationDate");
                lblMax_Devices.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelMaxDevices");
                lblMaxFailedUsernamePasswordLoginAttempts.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelMaxFailedUsernamePasswordLoginAttempts");
                lblMax_User_Failed_Logins.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelUserFailedLogins");
                lblMax_Users.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelMaxUsers");
                lblTimeZone.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelTimeZone");
                lblEmailOTPTime.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelEMailOTPLIfe");
                lblSMSOTPTime.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelSMSOTPLIfe");
                lblTempOTPTime.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelTempOTPLIfe");
                lblTempOTPTimeHours.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelHourAbreviation");
                lblTempOTPTimeMin.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelMinuteAbreviation");
                lblTempOTPTimeSecs.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelSecondAbreviation");
                lblEmailOTPTimeMins.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelMinuteAbreviation");
                lblEmailOTPTimeHours.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelHourAbreviation");
                lblEmailOTPTimeSecs.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelSecondAbreviation");
                lblSMSOTPTimeSecs.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelSecondAbreviation");
                lblSMSOTPTimeHours.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelHourAbreviation");
                lblSMSOTPTimeMins.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelMinuteAbreviation");
                chkAction.Text = GetSystemMessage("GEN_LabelAuditSeverityActionRequired");
                chkInfo.Text = GetSystemMessage("GEN_LabelAuditSeverityInformation");
                chkError.Text = GetSystemMessage("GEN_LabelAuditSeveritySevere");
                chkSuccess.Text = GetSystemMessage("GEN_LabelAuditSeveritySuccess");
                chkWarning.Text = GetSystemMessage("GEN_LabelAuditSeverityWarning");
                lblSpoolTheseEvents.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelEventLogSpoolEvents");
                lblCulture.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelCulture");
                lblUserAuth.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelUserAuth");
                lblPasswordExpirationDays.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelAccountPasswordExpiration");

                lblpdivAccountLimits.Text = GetSystemMessage("frmTitleClientSettings_aspxlpdivAccountLimits");
                lblpdivCulureTimeZone.Text = GetSystemMessage("frmTitleClientSettings_aspxlpdivCultureTimeZone");
                lpdivSecuritySettings.Text = GetSystemMessage("frmTitleClientSettings_aspxlpdivUserSecuritySettings");
                lpdivOTPLifetime.Text = GetSystemMessage("frmTitleClientSettings_aspxlpdivUserOTPLifeTime");
                lpdivFirstFactorAuth.Text = GetSystemMessage("frmTitleClientSettings_aspxlpdivFirstFactorAuth");
                lpdivEventLogSync.Text = GetSystemMessage("frmTitleClientSettings_aspxlpdivEventLogSync");

                lpdivFido2Settings.Text = GetSystemMessage("frmTitleClientSettings_aspxlpdivFido2Settings");
                lpdivTokenManagement.Text = GetSystemMessage("frmTitleClientSettings_aspxlpdivTokenManagement");
                lpdivUserAuthSettings.Text = GetSystemMessage("frmTitleClientSettings_aspxlpdivUserAuthSettings");
                lpdivPinManagement.Text = GetSystemMessage("frmTitleClientSettings_aspxlpdivPinManagement");
                lpdivPushIvrSettings.Text = GetSystemMessage("frmTitleClientSettings_aspxlpdivPushIvrSettings");
                lpdivSystemLogSettings.Text = GetSystemMessage("frmTitleClientSettings_aspxlpdivSystemLogSettings");

                lblFidoPasswordlessEnabled.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelFidoPasswordlessEnabled");
                lblFidoSecondFactorEnabled.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelFidoSecondFactorEnabled");
                lblAllowAdminsToActivateFido2Tokens.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelAllowAdminsToActivateFido2Tokens");
                lblFido2AllowTemporaryOTP.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelFido2AllowTemporaryOTP");
                lblFido2DefaultSendOtpLength.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelFido2DefaultSendOtpLength");

                lblAlwaysAllowMobileTokenResets.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelAlwaysAllowMobileTokenResets");
                lblDefaultTokenExpirationDays.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelDefaultTokenExpirationDays");
                lblDefaultTotpTokenDriftUnits.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelDefaultTotpTokenDriftUnits");
                lblMobileProvisioningIssuer.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelMobileProvisioningIssuer");
                lblExceedTokenUsesWarningOnly.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelExceedTokenUsesWarningOnly");

                lblAllowLoginEmailName.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelAllowLoginEmailName");
                lblAllowLoginSsoName.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelAllowLoginSsoName");

                lblAllowVpnPinReset.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelAllowVpnPinReset");
                lblAllowVpnPinAllowAlpha.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelAllowVpnPinAllowAlpha");
                lblAllowVpnPinResetPinLength.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelAllowVpnPinResetPinLength");

                lblCountPushTimeoutsAsRejected.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelCountPushTimeoutsAsRejected");
                lblIvrTimeout.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelIvrTimeout");
                lblIvrCancelKey.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelIvrCancelKey");

                lblMaxAuditRecordCount.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelMaxAuditRecordCount");
                lblMaxAuthenticationHistoryRecordCount.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelMaxAuthenticationHistoryRecordCount");
                lblLogEventOtpUsageInOtpTable.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelLogEventOtpUsageInOtpTable");
                lblLogSuccessfulApiCheck.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelLogSuccessfulApiCheck");

                // A non-super admin always edits their own partner. They cannot change the
                // expiration date or the user and device limits, so those inputs are disabled
                // here. GetControls also skips them for this role.
                if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
                {
                    _partnerId = m_ospSession.PartnerId;

                    dtPickerStart.Enabled = false;
                    tbxMax_DevicesData.Enabled = false;
                    tbxMax_UsersData.Enabled = false;
                }
                else if (Session["FilterPartnerId"] != null)
                {
                    _partnerId = (int) Session["FilterPartnerId"];
                }
                else
                {
                    WriteRoleViolationAudit(GetType().Name, "invalid request");

                    // Passing true ends the response, and in classic ASP.NET that is done by
                    // throwing ThreadAbortException. The return after it is a guard in case
                    // execution continues.
                    Response.Redirect("home.aspx", true);

                    return;
                }

                // On non-hosted installs the limits come from the license file (see SetControls),
                // so the boxes only show them and are never parsed.
                if (!m_ospSession.HostedInstall)
                {
                    tbxMax_DevicesData.Enabled = false;
                    tbxMax_UsersData.Enabled = false;
                }

                // This stores the partner id for postbacks, where the else branch below reads it
                // back before any button event runs.
                ViewState["PartnerId"] = _partnerId;

                SetDataFields();
            }
            else
            {
                // These labels may have been turned red by a failed validation on the previous
                // post. They are reset to black before GetControls runs again, so only the field
                // that fails now is highlighted.
                lblUserAuth.ForeColor = Color.Black;
                lblMax_Users.ForeColor = Color.Black;
                lblMax_Devices.ForeColor = Color.Black;
                lblMaxFailedUsernamePasswordLoginAttempts.ForeColor = Color.Black;
                lblMax_User_Failed_Logins.ForeColor = Color.Black;

                _partnerId = (int)ViewState["PartnerId"];
            }

            // This runs on every request, first load and postback alike, so the title and button
            // captions are always set.
            SetPageTitle();
        }

        /// <summary>
        /// Saves the form into the partner's settings row. The row is fetched fresh from the
        /// database, GetControls overwrites its fields in place, and only when every validation
        /// passes is UpdatePartnerSettings called. Every failure path shows the same generic
        /// failure toast.
        /// </summary>
        protected void btnAction_Click(object sender, EventArgs e)
        {
            var dbc = new Connection();
            var dbsettings = new InterfacePartnerSettings();

            string newSettings = string.Empty;

            try
            {
                // Connect(false) must succeed before OpenConnection. The finally block closes the
                // connection in every case, including when Connect fails.
                if (dbc.Connect(false))
                {
                    dbc.OpenConnection();

                    TablePartnerSettings partnerSettings = dbsettings.FindPartnerSettingsByPartnerId(dbc, _partnerId);
                    // A missing row gets an error toast and no audit record. No insert is tried
                    // here; creating the row happens only in SetDataFields.
                    if (partnerSettings == null)
                    {
                        AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientSettingsUpdateFailed"));
                    }
                    else if (GetControls(partnerSettings, out newSettings))
                    {
                        bool bUpdated = dbsettings.UpdatePartnerSettings(dbc, partnerSettings);

                        if (bUpdated)
                        {
                            AddToastSuccessMessage(Page, GetType(), GetSystemMessage("ClientSettingsUpdateSucceeded"));
                        }
                        else
                        {
                            AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientSettingsUpdateFailed"));
                        }

                        // The partner name is only used as the audit object name. If the partner
                        // is not found, the audit is written with an empty name.
                        var dbpartner = new InterfacePartner();
                        TablePartner partner = dbpartner.GetPartner(dbc, _partnerId);

                        string partnerName = string.Empty;
                        if (partner != null)
                        {
                            partnerName = partner.PartnerName;
                        }

                        // The audit record is written whether or not the update worked. Success
                        // records the change list as Information. Failure records the data layer's
                        // last error with a database error code and Severe severity.
                        WriteModifiedObjectAuditRecord(dbc, _partnerId, 
                            bUpdated ? Constants.AuditResultCode.Success : Constants.AuditResultCode.DatabaseError,
                            bUpdated ? Constants.AuditSeverity.Information : Constants.AuditSeverity.Severe, 
                            Constants.AuditObjectType.PartnerSettings, 
                            Constants.AuditObjectAction.Update, 
                            partnerName, bUpdated ? newSettings : dbsettings.GetLastError());
                    }
                    else
                    {
                        AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientSettingsUpdateFailed"));
                    }
                }
                else
                {
                    AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientSettingsUpdateFailed"));
                }
            }
            catch (Exception)
            {
                AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientSettingsUpdateFailed"));
            }
            finally
            {
                dbc.CloseConnection();
            }

            SetPageTitle();
        }

        /// <summary>
        /// Returns to the detail page of the partner being edited. Passing false lets the current
        /// page finish its lifecycle instead of aborting the thread.
        /// </summary>
        protected void btnAction_Close(object sender, EventArgs e)
        {
            Response.Redirect(string.Format("clientdetail.aspx?Id={0}", _partnerId), false);
        }

        /// <summary>
        /// Shows or hides the endpoint inputs for the chosen directory authentication type. Type 0
        /// hides both endpoint rows. Type 1 enables the endpoint box but not the check button.
        /// Every other value enables both and uses the non-hosted label. SetControls repeats this
        /// same mapping for the stored type, so the two must be changed together.
        /// </summary>
        protected void ddlUserAuthType_SelectedIndexChanged(object sender, EventArgs e)
        {
            var value = ddlUserAuthType.SelectedValue.ToInt16();

            if (value == 0)
            {
                trEndpoint1.Visible = false;
                trEndpoint2.Visible = false;

                tbxUserAuthEndPoint.Enabled = false;
                ImageCheckAuthDir.Enabled = false;
            }
            else if (value == 1)
            {
                trEndpoint1.Visible = true;
                trEndpoint2.Visible = true;

                tbxUserAuthEndPoint.Enabled = true;
                ImageCheckAuthDir.Enabled = false;

                lblUserAuthEndPoint.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelUserEndPoint");
            }
            else
            {
                trEndpoint1.Visible = true;
                trEndpoint2.Visible = true;

                tbxUserAuthEndPoint.Enabled = true;
                ImageCheckAuthDir.Enabled = true;

                lblUserAuthEndPoint.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelUserEndPointNotHosted");
            }
        }

        protected void dtPickerStart_SelectionChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Tests the directory endpoint typed in the box. Only type 2 is actually contacted,
        /// through an LDAP bind with fixed test credentials. Other types report success without any
        /// connection attempt.
        /// </summary>
        protected void ImageCheckAuthDir_Click(object sender, ImageClickEventArgs e)
        {
            var directoryType = ddlUserAuthType.SelectedValue.ToInt16();

            // With an empty endpoint the click does nothing and shows no message at all.
            if (tbxUserAuthEndPoint.Text.IsNullOrEmpty())
            {
                return;
            }

            if (directoryType != 2)
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettings_aspxMsgDirEndPointConnectionOk"), Color.Green, null);
            }
            else
            {
                string errorMessage = string.Empty;
                int resultCode = 0;

                // The test credentials being refused (49) still shows the directory answered; any
                // other failure shows the bind's error.
                if (Util.AuthenticateLdapUser(tbxUserAuthEndPoint.Text, "user", "password", ref errorMessage, ref resultCode) || resultCode == 49)
                {
                    DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettings_aspxMsgDirEndPointConnectionOk"), Color.Green, null);
                }
                else
                {
                    DisplayFormErrorMsg(errorMessage, Color.Red, null);
                }
            }
        }

        /// <summary>
        /// This handler only ever shows the no-network-connection message in red. It makes no
        /// network test.
        /// </summary>
        protected void ImageCheckNetwork_Click(object sender, ImageClickEventArgs e)
        {
            DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettings_aspxMsgNoNetworkConnection"), Color.Red, null);
        }

        /// <summary>
        /// Gets the controls.
        /// </summary>
        private bool GetControls(TablePartnerSettings partnerSettings, out string newSettings)
        {
            var sb = new System.Text.StringBuilder();

            // An out parameter must be assigned before any return. Setting it to the still-empty
            // builder text means every early false returns an empty change list.
            newSettings = sb.ToString();

            // This is a two-step check. The text must parse as an integer, and the stored value
            // must be greater than zero. For example, "0" passes the parse but is rejected below,
            // and "abc" fails the parse.
            if (!tbxMaxFailedUsernamePasswordLoginAttempts.Text.IsStringAnInt())
            {
                lblMaxFailedUsernamePasswordLoginAttempts.ForeColor = Color.Red;

                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettings_aspxMsgInvalidMaxFailedUsernamePasswordAttempts"), Color.Red, null);
                return false;
            }

            partnerSettings.MaxFailedUsernamePasswordLoginAttempts = tbxMaxFailedUsernamePasswordLoginAttempts.Text.ToInt16();
            if (partnerSettings.MaxFailedUsernamePasswordLoginAttempts <= 0)
            {
                lblMaxFailedUsernamePasswordLoginAttempts.ForeColor = Color.Red;

                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettings_aspxMsgInvalidMaxFailedUsernamePasswordAttempts"), Color.Red, null);

                return false;
            }

            // An audit item is appended only after its value has been accepted. On a failure the
            // partial text is thrown away with the builder.
            sb.Append(FormatAuditModificationChangeItem(lblMaxFailedUsernamePasswordLoginAttempts.Text, tbxMaxFailedUsernamePasswordLoginAttempts.Text, true));

            if (!tbxMax_User_Failed_LoginsData.Text.IsStringAnInt())
            {
                lblMax_User_Failed_Logins.ForeColor = Color.Red;

                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettings_aspxMsgInvalidMaxFailedOtpAttempts"), Color.Red, null);
                return false;
            }

            partnerSettings.MaxUserFailedLogins = tbxMax_User_Failed_LoginsData.Text.ToInt16();
            if (partnerSettings.MaxUserFailedLogins <= 0)
            {
                lblMax_User_Failed_Logins.ForeColor = Color.Red;

                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettings_aspxMsgInvalidMaxFailedOtpAttempts"), Color.Red, null);

                return false;
            }

            sb.Append(FormatAuditModificationChangeItem(lblMax_User_Failed_Logins.Text, tbxMax_User_Failed_LoginsData.Text, true));

            // On non-hosted installs the expiration date is always taken from the picker, at
            // midnight, whatever the user's role. In SetControls that picker was set from the
            // license state rather than edited freely.
            if (!m_ospSession.HostedInstall)
            {
                partnerSettings.ExpirationDate = new DateTime(dtPickerStart.SelectedDate.Year, dtPickerStart.SelectedDate.Month, dtPickerStart.SelectedDate.Day, 0, 0, 0);
            }

            // For a super admin on a hosted install, the user and device limits are parsed and
            // audited, and the expiration date is taken from the picker. For a non-super admin on
            // a hosted install none of these branches run, so ExpirationDate keeps the value
            // loaded from the database.
            if (SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
            {
                if (m_ospSession.HostedInstall)
                {
                    if (!tbxMax_UsersData.Text.IsStringAnInt())
                    {
                        lblMax_Users.ForeColor = Color.Red;

                        DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettings_aspxMsgInvalidMaxUsers"), Color.Red, null);
                        return false;
                    }

                    partnerSettings.MaxUsers = tbxMax_UsersData.Text.ToInt32();
                    sb.Append(FormatAuditModificationChangeItem(lblMax_Users.Text, tbxMax_UsersData.Text, true));

                    if (!tbxMax_DevicesData.Text.IsStringAnInt())
                    {
                        lblMax_Devices.ForeColor = Color.Red;

                        DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettings_aspxMsgInvalidMaxDevice"), Color.Red, null);
                        return false;
                    }

                    partnerSettings.MaxDevices = tbxMax_DevicesData.Text.ToInt32();
                    sb.Append(FormatAuditModificationChangeItem(lblMax_Devices.Text, tbxMax_DevicesData.Text, true));
                }

                partnerSettings.ExpirationDate = new DateTime(dtPickerStart.SelectedDate.Year, dtPickerStart.SelectedDate.Month, dtPickerStart.SelectedDate.Day, 0, 0, 0);
            }

            // ExpirationDate is nullable, so a null date produces an empty value in the audit
            // item.
            sb.Append(FormatAuditModificationChangeItem(lblExpiration_Date.Text, partnerSettings.ExpirationDate.ToString(), true));

            // A selection of 0 or less is stored as null. SetControls maps null back to "0" when
            // it fills the list, so this value makes the same round trip.
            var passwordExpirationDays = ddlPasswordExpirationDays.SelectedValue.ToInt16();

            partnerSettings.PasswordExpirationDays = passwordExpirationDays <= 0 ? (short?)null : passwordExpirationDays;
            sb.Append(FormatAuditModificationChangeItem(lblPasswordExpirationDays.Text, partnerSettings.PasswordExpirationDays.ToString(), true));

            partnerSettings.DirectoryAuthType = ddlUserAuthType.SelectedValue.ToInt16();
            // The audit records the shown text of the chosen item, while the row stores its
            // numeric value.
            sb.Append(FormatAuditModificationChangeItem(lblUserAuth.Text, ddlUserAuthType.SelectedItem.Text, true));

            // Type 0 clears the stored endpoint to null and audits an empty value. Any other type
            // stores whatever text is in the endpoint box.
            if (partnerSettings.DirectoryAuthType != 0)
            {
                if (tbxUserAuthEndPoint.Text.IsNullOrEmpty())
                {
                    lblUserAuth.ForeColor = Color.Red;

                    DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettings_aspxMsgUserEndPointMissing"), Color.Red, null);
                }

                partnerSettings.DirectoryAuthEndPoint = tbxUserAuthEndPoint.Text;
                sb.Append(FormatAuditModificationChangeItem(lblUserAuthEndPoint.Text, tbxUserAuthEndPoint.Text, true));
            }
            else
            {
                partnerSettings.DirectoryAuthEndPoint = null;
                sb.Append(FormatAuditModificationChangeItem(lblUserAuthEndPoint.Text, string.Empty, true));
            }

            if (partnerSettings.PartnerId == m_ospSession.CurrentUser.PartnerId)
            {
                if (m_ospSession.TimeZone == null)
                {
                    m_ospSession.TimeZone = ddlTimeZone.SelectedValue;
                }
            }
            sb.Append(FormatAuditModificationChangeItem(lblTimeZone.Text, ddlTimeZone.SelectedValue, true));

            // Each OTP lifetime is stored as total seconds built from three drop-downs. For
            // example, 1 hour, 2 minutes and 30 seconds gives 1*3600 + 2*60 + 30 = 3750.
            // SetControls splits the stored number back into the same three parts.
            var seconds = ddlSMSOTPTimeSecs.SelectedValue.ToInt32();
            var minutes = ddlSMSOTPTimeMins.SelectedValue.ToInt32();
            var totalSeconds = ddlSMSOTPTimeHours.SelectedValue.ToInt32() * 3600 + (minutes * 60) + seconds;

            partnerSettings.SMSOTPLifeTimeSeconds = totalSeconds;
            sb.Append(FormatAuditModificationChangeItem(lblSMSOTPTime.Text, string.Format("{0} seconds", totalSeconds), true));

            seconds = ddlEmailOTPTimeSecs.SelectedValue.ToInt32();
            minutes = ddlEmailOTPTimeMins.SelectedValue.ToInt32();
            totalSeconds = ddlEmailOTPTimeHours.SelectedValue.ToInt32() * 3600 + (minutes * 60) + seconds;

            partnerSettings.EmailOTPLifeTimeSeconds = totalSeconds;
            sb.Append(FormatAuditModificationChangeItem(lblEmailOTPTime.Text, string.Format("{0} seconds", totalSeconds), true));

            seconds = ddlTempOTPTimeSecs.SelectedValue.ToInt32();
            minutes = ddlTempOTPTimeMins.SelectedValue.ToInt32();
            totalSeconds = ddlTempOTPTimeHours.SelectedValue.ToInt32() * 3600 + (minutes * 60) + seconds;

            partnerSettings.TempOTPLifeTimeSeconds = totalSeconds;
            sb.Append(FormatAuditModificationChangeItem(lblTempOTPTime.Text, string.Format("{0} seconds", totalSeconds), true));

            // When the admin edits their own tenant, the session's time zone is replaced with the
            // saved choice. That keeps the signed-in user's session consistent with the stored
            // row.
            partnerSettings.TimeZone = ddlTimeZone.SelectedValue;
            if (partnerSettings.PartnerId == m_ospSession.CurrentUser.PartnerId)
            {
                m_ospSession.TimeZone = ddlTimeZone.SelectedValue;
            }

            // All five spool flags are first reset to the string "0", and only checked boxes are
            // raised to "1". An unchecked box therefore always stores "0", never a leftover value.
            // SetControls treats "1" as checked.
            partnerSettings.EventSpoolerActionRequired = "0";
            partnerSettings.EventSpoolerError = "0";
            partnerSettings.EventSpoolerWarning = "0";
            partnerSettings.EventSpoolerInfo = "0";
            partnerSettings.EventSpoolerSuccess = "0";

            if (chkAction.Checked)
            {
                partnerSettings.EventSpoolerActionRequired = "1";
            }
            // The audit label is built from the checkbox caption, not a label control. The boolean
            // checked state is passed as the value.
            sb.Append(FormatAuditModificationChangeItem("Synchronize " + chkAction.Text + " events:", chkAction.Checked, true));

            if (chkError.Checked)
            {
                partnerSettings.EventSpoolerError = "1";
            }
            sb.Append(FormatAuditModificationChangeItem("Synchronize " + chkError.Text + " events:", chkError.Checked, true));

            if (chkWarning.Checked)
            {
                partnerSettings.EventSpoolerWarning = "1"; 
            }
            sb.Append(FormatAuditModificationChangeItem("Synchronize " + chkWarning.Text + " events:", chkWarning.Checked, true));

            if (chkInfo.Checked)
            {
                partnerSettings.EventSpoolerInfo = "1";
            }
            sb.Append(FormatAuditModificationChangeItem("Synchronize " + chkInfo.Text + " events:", chkInfo.Checked, true));

            if (chkSuccess.Checked)
            {
                partnerSettings.EventSpoolerSuccess = "1";
            }
            sb.Append(FormatAuditModificationChangeItem("Synchronize " + chkSuccess.Text + " events:", chkSuccess.Checked, true));

            // Any failure in the tenant-specific fields makes the whole save fail, and newSettings
            // stays empty.
            if (!GetTenantSpecificControls(partnerSettings, sb))
            {
                return false;
            }

            newSettings = sb.ToString();

            return true;
        }

        /// <summary>
        /// Gets the controls for the tenant specific form objects.
        /// </summary>
        private bool GetTenantSpecificControls(TablePartnerSettings partnerSettings, System.Text.StringBuilder sb)
        {
            partnerSettings.FidoPasswordlessEnabled = chkFidoPasswordlessEnabled.Checked;
            sb.Append(FormatAuditModificationChangeItem(lblFidoPasswordlessEnabled.Text, chkFidoPasswordlessEnabled.Checked, true));

            partnerSettings.FidoSecondFactorEnabled = chkFidoSecondFactorEnabled.Checked;
            sb.Append(FormatAuditModificationChangeItem(lblFidoSecondFactorEnabled.Text, chkFidoSecondFactorEnabled.Checked, true));

            partnerSettings.AllowAdminsToActivateFido2Tokens = chkAllowAdminsToActivateFido2Tokens.Checked;
            sb.Append(FormatAuditModificationChangeItem(lblAllowAdminsToActivateFido2Tokens.Text, chkAllowAdminsToActivateFido2Tokens.Checked, true));

            partnerSettings.Fido2AllowTemporaryOTP = chkFido2AllowTemporaryOTP.Checked;
            sb.Append(FormatAuditModificationChangeItem(lblFido2AllowTemporaryOTP.Text, chkFido2AllowTemporaryOTP.Checked, true));

            // The drop-down only offers 6 to 10, as filled by PopulateFido2OtpLengthDropDown, so
            // its value is cast to the byte column.
            partnerSettings.Fido2DefaultSendOtpLength = (byte)ddlFido2DefaultSendOtpLength.SelectedValue.ToInt32();
            sb.Append(FormatAuditModificationChangeItem(lblFido2DefaultSendOtpLength.Text, ddlFido2DefaultSendOtpLength.SelectedValue, true));

            partnerSettings.AlwaysAllowMobileTokenResets = chkAlwaysAllowMobileTokenResets.Checked;
            sb.Append(FormatAuditModificationChangeItem(lblAlwaysAllowMobileTokenResets.Text, chkAlwaysAllowMobileTokenResets.Checked, true));

            // Only integer parsing is checked here. Any integer, including zero or a negative
            // number, goes on to the cast.
            if (!tbxDefaultTokenExpirationDays.Text.IsStringAnInt())
            {
                lblDefaultTokenExpirationDays.ForeColor = Color.Red;
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettings_aspxMsgInvalidDefaultTokenExpirationDays"), Color.Red, null);
                return false;
            }
            partnerSettings.DefaultTokenExpirationIncrementDays = (short)tbxDefaultTokenExpirationDays.Text.ToInt32();
            sb.Append(FormatAuditModificationChangeItem(lblDefaultTokenExpirationDays.Text, tbxDefaultTokenExpirationDays.Text, true));

            if (!tbxDefaultTotpTokenDriftUnits.Text.IsStringAnInt())
            {
                lblDefaultTotpTokenDriftUnits.ForeColor = Color.Red;
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettings_aspxMsgInvalidDefaultTotpTokenDriftUnits"), Color.Red, null);
                return false;
            }
            partnerSettings.DefaultTotpTokenDriftUnits = (byte)tbxDefaultTotpTokenDriftUnits.Text.ToInt32();
            sb.Append(FormatAuditModificationChangeItem(lblDefaultTotpTokenDriftUnits.Text, tbxDefaultTotpTokenDriftUnits.Text, true));

            partnerSettings.MobileProvisioningIssuer = tbxMobileProvisioningIssuer.Text;
            sb.Append(FormatAuditModificationChangeItem(lblMobileProvisioningIssuer.Text, tbxMobileProvisioningIssuer.Text, true));

            partnerSettings.ExceedTokenUsesWarningOnly = chkExceedTokenUsesWarningOnly.Checked;
            sb.Append(FormatAuditModificationChangeItem(lblExceedTokenUsesWarningOnly.Text, chkExceedTokenUsesWarningOnly.Checked, true));

            partnerSettings.AllowLoginEmailName = chkAllowLoginEmailName.Checked;
            sb.Append(FormatAuditModificationChangeItem(lblAllowLoginEmailName.Text, chkAllowLoginEmailName.Checked, true));

            partnerSettings.AllowLoginSsoName = chkAllowLoginSsoName.Checked;
            sb.Append(FormatAuditModificationChangeItem(lblAllowLoginSsoName.Text, chkAllowLoginSsoName.Checked, true));

            partnerSettings.AllowVpnPinReset = chkAllowVpnPinReset.Checked;
            sb.Append(FormatAuditModificationChangeItem(lblAllowVpnPinReset.Text, chkAllowVpnPinReset.Checked, true));

            partnerSettings.AllowVpnPinAllowAlpha = chkAllowVpnPinAllowAlpha.Checked;
            sb.Append(FormatAuditModificationChangeItem(lblAllowVpnPinAllowAlpha.Text, chkAllowVpnPinAllowAlpha.Checked, true));

            // The choices come from PopulatePinLengthDropDown, which offers 4 to 8.
            partnerSettings.AllowVpnPinResetPinLength = (byte)ddlAllowVpnPinResetPinLength.SelectedValue.ToInt32();
            sb.Append(FormatAuditModificationChangeItem(lblAllowVpnPinResetPinLength.Text, ddlAllowVpnPinResetPinLength.SelectedValue, true));

            partnerSettings.CountPushTimeoutsAsRejected = chkCountPushTimeoutsAsRejected.Checked;
            sb.Append(FormatAuditModificationChangeItem(lblCountPushTimeoutsAsRejected.Text, chkCountPushTimeoutsAsRejected.Checked, true));

            if (!tbxIvrTimeout.Text.IsStringAnInt())
            {
                lblIvrTimeout.ForeColor = Color.Red;
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettings_aspxMsgInvalidIvrTimeout"), Color.Red, null);
                return false;
            }
            partnerSettings.IvrTimeOut = (byte)tbxIvrTimeout.Text.ToInt32();
            sb.Append(FormatAuditModificationChangeItem(lblIvrTimeout.Text, tbxIvrTimeout.Text, true));

            // The cancel key is stored as typed, with no check on length or content.
            partnerSettings.IvrCancelKey = tbxIvrCancelKey.Text;
            sb.Append(FormatAuditModificationChangeItem(lblIvrCancelKey.Text, tbxIvrCancelKey.Text, true));

            // This field has to fit in a short before the cast. For example, "40000" parses as an
            // integer but is rejected because it is above 32767. "-5" is accepted.
            if (!tbxMaxAuditRecordCount.Text.IsStringAnInt()
                || tbxMaxAuditRecordCount.Text.ToInt32() > short.MaxValue
                || tbxMaxAuditRecordCount.Text.ToInt32() < short.MinValue)
            {
                lblMaxAuditRecordCount.ForeColor = Color.Red;
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettings_aspxMsgInvalidMaxAuditRecordCount"), Color.Red, null);
                return false;
            }
            partnerSettings.MaxAuditRecordCount = (short)tbxMaxAuditRecordCount.Text.ToInt32();
            sb.Append(FormatAuditModificationChangeItem(lblMaxAuditRecordCount.Text, tbxMaxAuditRecordCount.Text, true));

            // This uses the same short-range check as the audit record count. Accepted values keep
            // their sign and are stored as typed.
            if (!tbxMaxAuthenticationHistoryRecordCount.Text.IsStringAnInt()
                || tbxMaxAuthenticationHistoryRecordCount.Text.ToInt32() > short.MaxValue
                || tbxMaxAuthenticationHistoryRecordCount.Text.ToInt32() < short.MinValue)
            {
                lblMaxAuthenticationHistoryRecordCount.ForeColor = Color.Red;
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettings_aspxMsgInvalidMaxAuthenticationHistoryRecordCount"), Color.Red, null);
                return false;
            }
            partnerSettings.MaxAuthenticationHistoryRecordCount = (short)tbxMaxAuthenticationHistoryRecordCount.Text.ToInt32();
            sb.Append(FormatAuditModificationChangeItem(lblMaxAuthenticationHistoryRecordCount.Text, tbxMaxAuthenticationHistoryRecordCount.Text, true));

            partnerSettings.LogEventOtpUsageInOtpTable = chkLogEventOtpUsageInOtpTable.Checked;
            sb.Append(FormatAuditModificationChangeItem(lblLogEventOtpUsageInOtpTable.Text, chkLogEventOtpUsageInOtpTable.Checked, true));

            partnerSettings.LogSuccessfulApiCheck = chkLogSuccessfulApiCheck.Checked;
            sb.Append(FormatAuditModificationChangeItem(lblLogSuccessfulApiCheck.Text, chkLogSuccessfulApiCheck.Checked, true));

            return true;
        }

        /// <summary>
        /// Sets the controls.
        /// </summary>
        private void SetControls(TablePartnerSettings partnerSettings)
        {
            // A null lockout threshold is shown as 10. Saving the form then stores that 10.
            tbxMaxFailedUsernamePasswordLoginAttempts.Text = (partnerSettings.MaxFailedUsernamePasswordLoginAttempts ?? 10).ToString();
            tbxMax_User_Failed_LoginsData.Text = partnerSettings.MaxUserFailedLogins.ToString();

            if (!m_ospSession.HostedInstall)
            {
                // The license file is read on each first load of a non-hosted install. A limit of
                // zero or less is shown as the text "unlimited". That text never reaches parsing,
                // because these boxes are disabled and GetControls reads them only on hosted
                // installs.
                var license = WebUtil.GetLicenseFile();
                license.ReadLicenseFile();

                tbxMax_UsersData.Text = license.MaxUsers > 0 ? license.MaxUsers.ToString() : "unlimited";

                // Devices fall back to the user limit when the license sets no token limit. For
                // example, MaxTokens 0 and MaxUsers 50 shows 50. If both are 0, "unlimited" is
                // shown.
                var tokens = license.MaxTokens > 0 ? license.MaxTokens : license.MaxUsers;
                tbxMax_DevicesData.Text = tokens > 0 ? tokens.ToString() : "unlimited";

                // A license with an expiration date shows the row's date in a locked picker.
                // Otherwise the picker is set ten years ahead and hidden along with its label.
                // That picker value is what GetControls writes back as the expiration date for
                // non-hosted installs.
                if (license.HasExpirationDate)
                {
                    dtPickerStart.SelectedDate = partnerSettings.ExpirationDate.Value;
                    dtPickerStart.Enabled = false;
                }
                else
                {
                    dtPickerStart.SelectedDate = DateTime.Now.AddYears(10);
                    dtPickerStart.Visible = false;
                    lblExpiration_Date.Visible = false;
                }
            }
            else
            {
                tbxMax_UsersData.Text = partnerSettings.MaxUsers.ToString();
                tbxMax_DevicesData.Text = partnerSettings.MaxDevices.ToString();
                dtPickerStart.SelectedDate = partnerSettings.ExpirationDate.Value;
            }

            // The culture box shows the current thread culture, not a stored setting. GetControls
            // never reads it back.
            tbxCulture.Text = Thread.CurrentThread.CurrentCulture.Name;
            // A date in the past is shown in red. A null ExpirationDate compares as false here and
            // keeps the default colour.
            if (partnerSettings.ExpirationDate < DateTime.Now)
            {
                dtPickerStart.ForeColor = Color.Red;
            }

            var ageText = partnerSettings.PasswordExpirationDays == null
                ? "0"
                : partnerSettings.PasswordExpirationDays.Value.ToString();
            ddlPasswordExpirationDays.PopulateExpirationDays(ageText);

            // The second argument is true only on hosted installs where the configuration switch
            // is off. The list is filled with the stored type preselected.
            ddlUserAuthType.PopulateUserAuthenticationType(partnerSettings.DirectoryAuthType.ToString(), m_ospSession.HostedInstall && !SyleLioConfiguration.AllowAllowAdImportForMultiTenant);
            // This uses the same visibility rules as ddlUserAuthType_SelectedIndexChanged. Types
            // other than 0 also put the stored endpoint into the box when it is not empty.
            if (partnerSettings.DirectoryAuthType == 0)
            {
                trEndpoint1.Visible = false;
                trEndpoint2.Visible = false;

                tbxUserAuthEndPoint.Enabled = false;
                ImageCheckAuthDir.Enabled = false;
            }
            else if (partnerSettings.DirectoryAuthType == 1)
            {
                if (!partnerSettings.DirectoryAuthEndPoint.IsNullOrEmpty())
                {
                    tbxUserAuthEndPoint.Text = partnerSettings.DirectoryAuthEndPoint.ToString();
                }
                trEndpoint1.Visible = true;
                trEndpoint2.Visible = true;

                tbxUserAuthEndPoint.Enabled = true;
                ImageCheckAuthDir.Enabled = false;

                lblUserAuthEndPoint.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelUserEndPoint");
            }
            else
            {
                if (!partnerSettings.DirectoryAuthEndPoint.IsNullOrEmpty())
                {
                    tbxUserAuthEndPoint.Text = partnerSettings.DirectoryAuthEndPoint.ToString();
                }
                trEndpoint1.Visible = true;
                trEndpoint2.Visible = true;

                tbxUserAuthEndPoint.Enabled = true;
                ImageCheckAuthDir.Enabled = true;

                lblUserAuthEndPoint.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelUserEndPointNotHosted");
            }

            // A spool flag string equal to "1" checks its box. The result is held in one shared
            // variable that carries from one flag to the next.
            bool isChecked = false;
            if (!partnerSettings.EventSpoolerActionRequired.IsNullOrEmpty())
            {
                isChecked = Convert.ToBoolean(partnerSettings.EventSpoolerActionRequired.Equals("1"));
            }
            chkAction.Checked = isChecked;

            if (!partnerSettings.EventSpoolerError.IsNullOrEmpty())
            {
                isChecked = Convert.ToBoolean(partnerSettings.EventSpoolerError.Equals("1"));
            }
            chkError.Checked = isChecked;

            if (!partnerSettings.EventSpoolerWarning.IsNullOrEmpty())
            {
                isChecked = Convert.ToBoolean(partnerSettings.EventSpoolerWarning.Equals("1"));
            }
            chkWarning.Checked = isChecked;

            if (!partnerSettings.EventSpoolerInfo.IsNullOrEmpty())
            {
                isChecked = Convert.ToBoolean(partnerSettings.EventSpoolerInfo.Equals("1"));
            }
            chkInfo.Checked = isChecked;

            if (!partnerSettings.EventSpoolerSuccess.IsNullOrEmpty())
            {
                isChecked = Convert.ToBoolean(partnerSettings.EventSpoolerSuccess.Equals("1"));
            }
            chkSuccess.Checked = isChecked;

            // With no stored time zone, the list preselects the server's current standard time
            // zone name.
            if (!partnerSettings.TimeZone.IsNullOrEmpty())
            {
                ddlTimeZone.PopulateTimeZone(partnerSettings.TimeZone.ToString());
            }
            else
            {
                ddlTimeZone.PopulateTimeZone(TimeZone.CurrentTimeZone.StandardName);
            }

            // When a lifetime is null, each drop-down group defaults to 0 hours, 0 minutes and 30
            // seconds.
            var hours = 0;

            var minutes = 0;

            var seconds = 30;

            if (partnerSettings.SMSOTPLifeTimeSeconds != null)
            {
                // The stored seconds are split with TimeSpan components. For example, 3750 gives
                // Hours 1, Minutes 2 and Seconds 30. Hours is the 0 to 23 component, not
                // TotalHours, so whole days are not part of it.
                var ts = new TimeSpan(0, 0, (int)partnerSettings.SMSOTPLifeTimeSeconds);

                hours = ts.Hours;
                minutes = ts.Minutes;
                seconds = ts.Seconds;
            }

            ddlSMSOTPTimeHours.PopulateHours(hours);
            ddlSMSOTPTimeMins.PopulateMinutes(minutes);
            ddlSMSOTPTimeSecs.PopulateSeconds(seconds);

            hours = 0;

            minutes = 0;

            seconds = 30;

            if (partnerSettings.EmailOTPLifeTimeSeconds != null)
            {
                var ts = new TimeSpan(0, 0, (int)partnerSettings.EmailOTPLifeTimeSeconds);

                hours = ts.Hours;
                minutes = ts.Minutes;
                seconds = ts.Seconds;
            }

            ddlEmailOTPTimeHours.PopulateHours(hours);
            ddlEmailOTPTimeMins.PopulateMinutes(minutes);
            ddlEmailOTPTimeSecs.PopulateSeconds(seconds);

            hours = 0;

            minutes = 0;

            seconds = 30;

            if (partnerSettings.TempOTPLifeTimeSeconds != null)
            {
                var ts = new TimeSpan(0, 0, (int)partnerSettings.TempOTPLifeTimeSeconds);

                hours = ts.Hours;
                minutes = ts.Minutes;
                seconds = ts.Seconds;
            }

            ddlTempOTPTimeHours.PopulateHours(hours);
            ddlTempOTPTimeMins.PopulateMinutes(minutes);
            ddlTempOTPTimeSecs.PopulateSeconds(seconds);

            SetTenantSpecificControls(partnerSettings);
        }

        /// <summary>
        /// Sets the controls for the tenant specific form objects.
        /// </summary>
        private void SetTenantSpecificControls(TablePartnerSettings partnerSettings)
        {
            chkFidoPasswordlessEnabled.Checked = SyleLioConfiguration.FidoPasswordlessEnabled(partnerSettings);
            chkFidoSecondFactorEnabled.Checked = SyleLioConfiguration.FidoSecondFactorEnabled(partnerSettings);
            chkAllowAdminsToActivateFido2Tokens.Checked = SyleLioConfiguration.AllowAdminsToActivateFido2Tokens(partnerSettings);
            chkFido2AllowTemporaryOTP.Checked = SyleLioConfiguration.Fido2AllowTemporaryOTP(partnerSettings);
            // The accessor's value must be one of the list items (6 to 10). See the helper below
            // for what happens otherwise.
            PopulateFido2OtpLengthDropDown(ddlFido2DefaultSendOtpLength, SyleLioConfiguration.Fido2DefaultSendOtpLength(partnerSettings));

            chkAlwaysAllowMobileTokenResets.Checked = SyleLioConfiguration.AlwaysAllowMobileTokenResets(partnerSettings);
            tbxDefaultTokenExpirationDays.Text = SyleLioConfiguration.DefaultTokenExpirationIncrementDays(partnerSettings).ToString();
            tbxDefaultTotpTokenDriftUnits.Text = SyleLioConfiguration.DefaultTotpTokenDriftUnits(partnerSettings).ToString();
            tbxMobileProvisioningIssuer.Text = SyleLioConfiguration.MobileProvisioningIssuer(partnerSettings);
            chkExceedTokenUsesWarningOnly.Checked = SyleLioConfiguration.ExceedTokenUsesWarningOnly(partnerSettings);

            chkAllowLoginEmailName.Checked = SyleLioConfiguration.AllowLoginEmailName(partnerSettings);
            chkAllowLoginSsoName.Checked = SyleLioConfiguration.AllowLoginSsoName(partnerSettings);

            chkAllowVpnPinReset.Checked = SyleLioConfiguration.AllowVpnPinReset(partnerSettings);
            chkAllowVpnPinAllowAlpha.Checked = SyleLioConfiguration.AllowVpnPinAllowAlpha(partnerSettings);
            PopulatePinLengthDropDown(ddlAllowVpnPinResetPinLength, SyleLioConfiguration.AllowVpnPinResetPinLength(partnerSettings));

            chkCountPushTimeoutsAsRejected.Checked = SyleLioConfiguration.CountPushTimeoutsAsRejected(partnerSettings);
            tbxIvrTimeout.Text = SyleLioConfiguration.IvrTimeOut(partnerSettings).ToString();
            tbxIvrCancelKey.Text = SyleLioConfiguration.IvrCancelKey(partnerSettings);

            tbxMaxAuditRecordCount.Text = SyleLioConfiguration.MaxAuditRecordCount(partnerSettings).ToString();
            tbxMaxAuthenticationHistoryRecordCount.Text = SyleLioConfiguration.MaxAuthenticationHistoryRecordCount(partnerSettings).ToString();
            chkLogEventOtpUsageInOtpTable.Checked = SyleLioConfiguration.LogEventOtpUsageInOtpTable(partnerSettings);
            chkLogSuccessfulApiCheck.Checked = SyleLioConfiguration.LogSuccessfulApiCheck(partnerSettings);
        }

        /// <summary>
        /// Rebuilds the list with the lengths 6 to 10 as both text and value, then selects the
        /// given length. Setting SelectedValue to a value that is not in the list throws
        /// ArgumentOutOfRangeException. Because this runs inside SetDataFields' try block, that
        /// exception is shown as a red form error.
        /// </summary>
        private void PopulateFido2OtpLengthDropDown(DropDownList ddl, int selectedValue)
        {
            ddl.Items.Clear();
            for (int i = 6; i <= 10; i++)
            {
                ddl.Items.Add(new ListItem(i.ToString(), i.ToString()));
            }
            ddl.SelectedValue = selectedValue.ToString();
        }

        /// <summary>
        /// Works like the FIDO2 helper but offers PIN lengths 4 to 8. Any other selected value
        /// makes the SelectedValue setter throw in the same way.
        /// </summary>
        private void PopulatePinLengthDropDown(DropDownList ddl, int selectedValue)
        {
            ddl.Items.Clear();
            for (int i = 4; i <= 8; i++)
            {
                ddl.Items.Add(new ListItem(i.ToString(), i.ToString()));
            }
            ddl.SelectedValue = selectedValue.ToString();
        }

        /// <summary>
        /// Loads the partner's settings row on first load, with three outcomes. A found row fills
        /// the form. A lookup error is shown and the Id is set to -1. A missing row with no error
        /// is created from the defaults with this partner id, inserted and then shown. All
        /// exceptions, including those from SetControls, become a red form message, and the
        /// connection is closed in finally.
        /// </summary>
        private void SetDataFields()
        {
            var dbc = new Connection();
            var dbsettings = new InterfacePartnerSettings();

            try
            {
                if (dbc.Connect(false))
                {
                    dbc.OpenConnection();

                    // Super admins get the partner's name in place of the %1 placeholder. Other
                    // admins get the placeholder removed.
                    lblPageHeader.Text = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser)
                        ? GetSystemMessage("frmTitleClientSettings_aspxUpdate").Replace("%1",
                            WebUtil.GetPartnerName(dbc, _partnerId))
                        : GetSystemMessage("frmTitleClientSettings_aspxUpdate").Replace("%1", "");

                    var partnerSettings = dbsettings.FindPartnerSettingsByPartnerId(dbc, _partnerId);
                    if (partnerSettings != null)
                    {
                        // The row id is kept in view state. Both failure paths below store -1 in
                        // its place.
                        ViewState["Id"] = partnerSettings.Id;

                        SetControls(partnerSettings);
                    }
                    else if (!dbsettings.GetLastError().IsNullOrEmpty())
                    {
                        DisplayFormErrorMsg(dbsettings.GetLastError(), Color.Red, null);
                        ViewState["Id"] = -1;
                    }
                    else
                    {
                        // The defaults get this page's partner id before the insert, so the new
                        // row belongs to the partner being edited.
                        partnerSettings = dbsettings.GetDefaultSettings();
                        partnerSettings.PartnerId = _partnerId;

                        if (dbsettings.InsertPartnerSettings(dbc, partnerSettings))
                        {
                            SetControls(partnerSettings);

                            ViewState["Id"] = partnerSettings.Id;
                        }
                        else
                        {
                            DisplayFormErrorMsg(dbsettings.GetLastError(), Color.Red, null);
                            ViewState["Id"] = -1;
                        }
                    }
                }
                else
                {
                    // If the connection cannot be made, only the connection's error is shown. The
                    // form keeps its empty values.
                    DisplayFormErrorMsg(dbc.GetLastError(), Color.Red, null);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, null);
            }
            finally
            {
                dbc.CloseConnection();
            }
        }

        /// <summary>
        /// Sets the page title.
        /// </summary>
        private void SetPageTitle()
        {
            // The update caption's %1 placeholder is dropped here. Only SetDataFields fills it,
            // with the partner name, for the header.
            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleClientSettings_aspxUpdate").Replace("%1", "");

            btnClose.Text = GetSystemMessage("GEN_ButtonClose");
            btnAction.Text = GetSystemMessage("GEN_ButtonUpdate");

            // The btl buttons get the same two captions as the btn buttons, so both pairs read
            // Update and Close.
            btlSave.Text = GetSystemMessage("GEN_ButtonUpdate");
            btlClose.Text = GetSystemMessage("GEN_ButtonClose");
        }
    }
}
