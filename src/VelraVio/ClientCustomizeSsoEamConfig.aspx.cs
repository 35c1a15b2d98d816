/*
 * Code-behind for an admin page that edits one partner's EAM sign-in settings: enabled flag,
 * client id, OpenID configuration URL, redirect URI and ACR value. On first load, Page_Load fills
 * labels and dropdowns, works out the partner id, keeps it in ViewState and loads the stored row
 * (or defaults) into the form. Changing the cloud environment dropdown rewrites the URL fields
 * from the CloudEnvironments table, keeping any tenant id already typed. Saving re-reads the row
 * to choose insert or update, then validates the form and copies it into the record before
 * writing. Each database pass opens its own connection and closes it in a finally block.
 */
using System;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using System.Drawing;
using System.Web.UI;
using System.Web.UI.WebControls;
using SyleLioClassLib;

namespace VelraVio
{
    public class ClientCustomizeSsoEamConfig : spCommonPage
    {
        #region Controls
        protected System.Web.UI.UpdateProgress UpdateProgress2;
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        protected System.Web.UI.ScriptManager ScriptManager1;
        protected System.Web.UI.UpdatePanel UpdatePanel;
        protected System.Web.UI.WebControls.PlaceHolder phErrorMsgBoxLocal;
        protected System.Web.UI.WebControls.Label lblPageHeader;
        protected System.Web.UI.WebControls.LinkButton btlSave;
        protected System.Web.UI.WebControls.LinkButton btlClose;
        protected System.Web.UI.WebControls.Label lblpdivEamSettings;
        protected System.Web.UI.WebControls.Label lblEnabled;
        protected System.Web.UI.WebControls.DropDownList ddlEnabled;
        protected System.Web.UI.WebControls.Label lblClientId;
        protected System.Web.UI.WebControls.TextBox tbxClientId;
        protected System.Web.UI.WebControls.Label lblCloudEnvironment;
        protected System.Web.UI.WebControls.DropDownList ddlCloudEnvironment;
        protected System.Web.UI.WebControls.Label lblConfigUrl;
        protected System.Web.UI.WebControls.TextBox tbxConfigUrl;
        protected System.Web.UI.WebControls.Image imgConfigUrlHelp;
        protected System.Web.UI.WebControls.Label lblRedirectUris;
        protected System.Web.UI.WebControls.TextBox tbxRedirectUris;
        protected System.Web.UI.WebControls.Label lblAcr;
        protected System.Web.UI.WebControls.DropDownList ddlAcr;
        protected System.Web.UI.WebControls.Label lblLastUpdated;
        protected System.Web.UI.WebControls.Button btnAction;
        protected System.Web.UI.WebControls.Button btnClose;
        protected EO.Web.Dialog dlgConfigUrlHelp;
        protected System.Web.UI.WebControls.Button btnCloseConfigUrlHelp;
        protected System.Web.UI.WebControls.Label lblConfigUrlHelp;
        protected System.Web.UI.WebControls.Image imgConfigUrlHelpScreenshot;
        #endregion

        #region Events
        /// <summary>
        /// Starts at -1 and gets its real value on every request in Page_Load, from the session on
        /// first load and from ViewState on postbacks, because page fields do not survive between
        /// requests.
        /// </summary>
        int _partnerId = -1;

        // Cloud environments offered in the dropdown, each with its default config URL and
        // redirect URI. The defaults are only suggestions - the partner can edit either
        // field freely after the dropdown is selected.
        private static readonly (string Key, string Label, string ConfigUrl, string RedirectUris)[] CloudEnvironments = new[]
        {
            ("Commercial", "Azure Commercial",   "https://login.microsoftonline.com/{tenant-id}/v2.0/.well-known/openid-configuration", "https://login.microsoftonline.com/common/federation/externalauthprovider"),
            ("Government", "Azure Government",   "https://login.microsoftonline.us/{tenant-id}/v2.0/.well-known/openid-configuration",  "https://login.microsoftonline.us/common/federation/externalauthprovider"),
            ("DoD",        "Azure Government (DoD)", "https://login.microsoftonline.us/{tenant-id}/v2.0/.well-known/openid-configuration", "https://login.microsoftonline.us/common/federation/externalauthprovider")
        };

        /// <summary>
        /// Selected in the ACR dropdown when nothing is stored and when a new partner is shown.
        /// </summary>
        private const string DefaultAcr = "possessionorinherence";
        /// <summary>
        /// Prefilled into the client id box only when the partner has no saved row.
        /// </summary>
        private const string DefaultClientId = "clientid_sylelioid_one";

        #region Overrides

        protected void Page_Load(object sender, EventArgs e)
        {
            // Runs before any form work, so later steps can assume an admin-role user with a valid
            // session object.
            CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());
            SetCurrentTab(NavigationTabs.m_SSOTab, NavigationTabs.m_SSOTabSSOSettings);
            Title = GetSystemMessage("frmTitlePrefix") + @" :: " + GetSystemMessage("frmTitleClientSettingsCustomizeSsoEamConfig_aspxPageHeader");

            // Labels, dropdown items and the data load happen only on the first request, so a
            // postback keeps the user's edits.
            if (!IsPostBack)
            {
                // Set language data
                lblPageHeader.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoEamConfig_aspxPageHeader");
                lblpdivEamSettings.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoEamConfig_aspxdivEamSettings");
                lblEnabled.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoEamConfig_aspxLabelEnabled");
                lblClientId.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoEamConfig_aspxLabelClientId");
                tbxClientId.ToolTip = GetSystemMessage("frmTitleClientSettingsCustomizeSsoEamConfig_aspxLabelClientIdHint");
                lblCloudEnvironment.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoEamConfig_aspxLabelCloudEnvironment");
                lblConfigUrl.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoEamConfig_aspxLabelConfigUrl");
                tbxConfigUrl.ToolTip = GetSystemMessage("frmTitleClientSettingsCustomizeSsoEamConfig_aspxLabelConfigUrlHint");
                lblRedirectUris.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoEamConfig_aspxLabelRedirectUris");
                tbxRedirectUris.ToolTip = GetSystemMessage("frmTitleClientSettingsCustomizeSsoEamConfig_aspxLabelRedirectUrisHint");
                lblAcr.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoEamConfig_aspxLabelAcr");
                ddlAcr.ToolTip = GetSystemMessage("frmTitleClientSettingsCustomizeSsoEamConfig_aspxLabelAcrHint");
                btnAction.Text = GetSystemMessage("GEN_ButtonSave");
                btnClose.Text = GetSystemMessage("GEN_ButtonClose");

                // The dropdowns are filled before SetDataFields, because it selects values that
                // must already exist as items.
                LoadCloudEnvironments();
                LoadAcrValues();

                // get partner id - non super admins use the logged on partner's id, super admins read it from session
                if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
                {
                    _partnerId = m_ospSession.PartnerId;
                }
                else if (Session["FilterPartnerId"] != null)
                {
                    _partnerId = (int)Session["FilterPartnerId"];
                }
                else
                {
                    WriteRoleViolationAudit(GetType().Name, "invalid request");
                    // Passing true ends the response here, so SetDataFields never runs without a
                    // partner id.
                    Response.Redirect("home.aspx", true);
                    return;
                }
                // Stored so postbacks such as Save can restore the partner id without reading the
                // session again.
                ViewState["PartnerId"] = _partnerId;

                SetDataFields();
            }
            else
            {
                // Casts without a null check, so this depends on the first-load branch having
                // stored the value.
                _partnerId = (int)ViewState["PartnerId"];
            }
        }

        private void LoadCloudEnvironments()
        {
            // Cleared first so the list holds exactly the entries of CloudEnvironments, in array
            // order.
            ddlCloudEnvironment.Items.Clear();

            foreach (var env in CloudEnvironments)
            {
                ddlCloudEnvironment.Items.Add(new ListItem(env.Label, env.Key));
            }
        }

        private void LoadAcrValues()
        {
            ddlAcr.Items.Clear();

            // possessionorinherence is the default
            var acrValues = new[] { DefaultAcr, "possession", "inherence", "mfa" };

            foreach (var acrValue in acrValues)
            {
                ddlAcr.Items.Add(new ListItem(acrValue, acrValue));
            }

            // The list was just rebuilt with DefaultAcr as its first item, so this selects that
            // item.
            SelectListValue(ddlAcr, DefaultAcr);
        }

        /// <summary>
        /// The tenant id is read before the defaults overwrite the box. For example, a config URL
        /// on the .com host with tenant abc plus a switch to Government gives the .us config URL
        /// with abc in the tenant slot. The redirect URI box is always replaced by the environment
        /// default.
        /// </summary>
        protected void ddlCloudEnvironment_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Preserve the tenant-id segment the partner had typed/saved, apply the
            // environment defaults, then re-substitute the tenant-id so switching cloud
            // doesn't blow away a real tenant id.
            var preservedTenantId = ExtractTenantId(tbxConfigUrl.Text);

            ApplyCloudEnvironmentDefaults(ddlCloudEnvironment.SelectedValue);

            if (!preservedTenantId.IsNullOrEmpty())
            {
                // Only the config URL gets the tenant id back; when none was found the placeholder
                // stays, and Save will then show the placeholder warning.
                tbxConfigUrl.Text = tbxConfigUrl.Text.Replace("{tenant-id}", preservedTenantId);
            }
        }

        // Pull the tenant-id path segment out of a typed/stored EAM URL, e.g.
        //   https://login.microsoftonline.com/my-tenant-id/v2.0/.well-known/... -> "my-tenant-id"
        //   https://login.microsoftonline.com/{tenant-id}/v2.0/...              -> ""
        // The '{tenant-id}' sentinel is treated as "no tenant-id".
        private static string ExtractTenantId(string configUrl)
        {
            // Text that is empty or not an absolute URI gives no tenant id, so switching cloud
            // just loads the defaults.
            if (configUrl.IsNullOrEmpty() || !Uri.TryCreate(configUrl.Trim(), UriKind.Absolute, out var uri))
            {
                return string.Empty;
            }

            // Only the first non-empty path segment is taken as the tenant id. A URL with no path,
            // such as a bare host, has no segments and returns empty.
            var segments = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            if (segments.Length == 0)
            {
                return string.Empty;
            }

            // Unescaping lets a percent-encoded placeholder compare equal to the literal one.
            var tenantId = Uri.UnescapeDataString(segments[0]);

            return !tenantId.Equals("{tenant-id}", StringComparison.OrdinalIgnoreCase) ? tenantId : string.Empty;
        }

        // Pre-populates EAM Config Url + Redirect URIs textboxes with the chosen cloud's
        // defaults - the partner can keep the defaults as-is or edit either field freely
        // afterwards.
        private void ApplyCloudEnvironmentDefaults(string environmentKey)
        {
            foreach (var env in CloudEnvironments)
            {
                // Keys are matched case-insensitively; an unknown key matches no entry and leaves
                // both text boxes unchanged.
                if (!string.Equals(env.Key, environmentKey, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Loads the template with the literal placeholder in the tenant slot, which the
                // selection handler replaces when it can.
                tbxConfigUrl.Text = env.ConfigUrl;
                tbxRedirectUris.Text = env.RedirectUris;

                return;
            }
        }

        private static void SelectListValue(DropDownList list, string value)
        {
            // A null value is looked up as an empty string rather than failing.
            var item = list.Items.FindByValue(value ?? string.Empty);

            // Clearing first keeps the dropdown from having two items selected, which a
            // DropDownList rejects when it renders.
            list.ClearSelection();

            if (item != null)
            {
                item.Selected = true;
            }
            else if (list.Items.Count > 0)
            {
                // A value that is not in the list selects the first item, so the dropdown never
                // shows a stale choice.
                list.SelectedIndex = 0;
            }
        }

        // Best-effort: picks the cloud environment whose config host matches the row's
        // stored URL. If no environment host matches, the selection is left unchanged.
        private void SelectCloudEnvironmentForUrl(string configUrl)
        {
            // Nothing is stored to match, so the dropdown keeps its current item.
            if (configUrl.IsNullOrEmpty())
            {
                return;
            }

            foreach (var env in CloudEnvironments)
            {
                // map every cloud environment
                if (!Uri.TryCreate(
                        env.ConfigUrl.Replace("{tenant-id}", "common"),
                        UriKind.Absolute,
                        out var envUri))
                {
                    continue;
                }

                // Parsed inside the loop, so an unparseable stored URL fails every pass and
                // changes nothing.
                if (!Uri.TryCreate(configUrl, UriKind.Absolute, out var storedUri))
                {
                    continue;
                }

                // Only hosts are compared and the first match in array order wins. Government and
                // DoD share the same .us host, so a saved DoD URL reloads with Government
                // selected.
                if (string.Equals(envUri.Host, storedUri.Host, StringComparison.OrdinalIgnoreCase))
                {
                    SelectListValue(ddlCloudEnvironment, env.Key);

                    return;
                }
            }
        }

        /// <summary>
        /// Fills the form for the current partner, and is called only on first load after the
        /// dropdowns have items.
        /// </summary>
        private void SetDataFields()
        {
            var databaseConnection = new Connection();

            try
            {
                // When the connection fails, the error is shown and the form stays empty; the
                // finally block still runs.
                if (!databaseConnection.Connect())
                {
                    DisplayFormErrorMsg(databaseConnection.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                    return;
                }

                databaseConnection.OpenConnection();

                var eam = new InterfaceEamConfig().GetEamConfigByPartnerId(databaseConnection, _partnerId);

                // an unconfigured partner gets sensible defaults (Commercial environment)
                if (eam == null)
                {
                    ddlEnabled.PopulateEnabledDisabled("1");

                    tbxClientId.Text = DefaultClientId;

                    ApplyCloudEnvironmentDefaults(CloudEnvironments[0].Key);

                    SelectListValue(ddlAcr, DefaultAcr);

                    // no EAM Config row has been saved for this partner yet
                    lblLastUpdated.Text = string.Empty;

                    return;
                }

                ddlEnabled.PopulateEnabledDisabled(eam.Enabled ? "1" : "0");
                tbxClientId.Text = eam.ClientId;
                tbxConfigUrl.Text = eam.EntraOpenIdConfigurationUrl;
                // Only the first non-blank line of the stored redirect URIs is shown, so a
                // multi-line value appears as a single URI.
                tbxRedirectUris.Text = FirstLineOrEmpty(eam.RedirectUris);
                // An empty stored ACR shows the default, and a value that is not in the list falls
                // back to the first item.
                SelectListValue(ddlAcr, eam.Acr.IsNullOrEmpty() ? DefaultAcr : eam.Acr);

                // select the cloud environment from the stored URL host
                SelectCloudEnvironmentForUrl(eam.EntraOpenIdConfigurationUrl);

                // Uses the update time when set and the creation time otherwise; if both are null,
                // the label is blank.
                var lastChanged = eam.UpdatedAt ?? eam.CreatedAt;
                lblLastUpdated.Text = lastChanged.HasValue
                    ? string.Format(GetSystemMessage("frmTitleClientSettingsCustomizeSsoEamConfig_aspxMsgLastUpdated"), lastChanged.Value.ToString("u"))
                    : string.Empty;
            }
            catch (Exception ex)
            {
                // Any exception while loading goes to the page's message box instead of an error
                // page.
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal);
            }
            finally
            {
                // Runs on every exit path, including the early returns above.
                databaseConnection.CloseConnection();
                databaseConnection.Dispose();
            }
        }

        /// <summary>
        /// Save handler that relies on _partnerId having been restored from ViewState in Page_Load,
        /// which runs before this event.
        /// </summary>
        protected void btnAction_Click(object sender, EventArgs e)
        {
            var databaseConnection = new Connection();

            try
            {
                if (!databaseConnection.Connect())
                {
                    DisplayFormErrorMsg(databaseConnection.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                    return;
                }

                databaseConnection.OpenConnection();

                var table = new InterfaceEamConfig();
                // The row is fetched again at save time, so insert or update is decided by the
                // database's current state and not by what the form loaded.
                var eam = table.GetEamConfigByPartnerId(databaseConnection, _partnerId);
                var isNew = eam == null;

                if (isNew)
                {
                    eam = new TableEamConfig
                    {
                        PartnerId = _partnerId
                    };
                }

                if (!GetControls(eam))
                {
                    // GetControls has already shown the error, so nothing is written.
                    return;
                }

                // Picks Add for a new partner and Update otherwise; a false result shows the table
                // helper's last error.
                if (!(isNew ? table.AddEamConfig(databaseConnection, eam) : table.UpdateEamConfig(databaseConnection, eam)))
                {
                    DisplayFormErrorMsg(table.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                    return;
                }

                AddToastSuccessMessage(Page, GetType(), GetSystemMessage("GEN_MsgRecordSaved"));

                // warn when the stored URL still carries the tenant-id sentinel rather than a literal tenant
                if (eam.EntraOpenIdConfigurationUrl != null
                    && eam.EntraOpenIdConfigurationUrl.IndexOf("{tenant-id}", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    AddToastWarningMessage(Page, GetType(), GetSystemMessage("frmTitleClientSettingsCustomizeSsoEamConfig_aspxMsgWarnTenantIdPlaceholder"));
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal);
            }
            finally
            {
                databaseConnection.CloseConnection();
                databaseConnection.Dispose();
            }
        }

        // Reads and validates the form; returns false (with an error msgbox) on invalid input
        private bool GetControls(TableEamConfig eam)
        {
            // Any value other than "1" is saved as disabled.
            var enabled = ddlEnabled.SelectedValue == "1";
            var clientId = tbxClientId.Text.Trim();
            var configUrl = tbxConfigUrl.Text.Trim();
            var redirectUris = tbxRedirectUris.Text.Trim();

            if (clientId.IsNullOrEmpty())
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizeSsoEamConfig_aspxMsgErrorClientIdRequired"), Color.Red, phErrorMsgBoxLocal);
                return false;
            }

            if (configUrl.IsNullOrEmpty())
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizeSsoEamConfig_aspxMsgErrorConfigUrlRequired"), Color.Red, phErrorMsgBoxLocal);
                return false;
            }

            if (!IsValidHttpsUrl(configUrl))
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizeSsoEamConfig_aspxMsgErrorConfigUrlInvalid"), Color.Red, phErrorMsgBoxLocal);
                return false;
            }

            if (redirectUris.IsNullOrEmpty())
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizeSsoEamConfig_aspxMsgErrorRedirectUriRequired"), Color.Red, phErrorMsgBoxLocal);
                return false;
            }

            // The whole trimmed redirect box is checked as one URI, so it must parse as a single
            // absolute https address.
            if (!IsValidHttpsUrl(redirectUris))
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizeSsoEamConfig_aspxMsgErrorRedirectUriInvalid"), Color.Red, phErrorMsgBoxLocal);
                return false;
            }

            eam.Enabled = enabled;
            eam.ClientId = clientId;
            eam.EntraOpenIdConfigurationUrl = configUrl;
            eam.RedirectUris = redirectUris;
            // The ACR is taken from the dropdown as-is without a check, since its items come from
            // LoadAcrValues.
            eam.Acr = ddlAcr.SelectedValue;

            return true;
        }

        private static string FirstLineOrEmpty(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            foreach (var line in value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = line.Trim();
                if (trimmed.Length > 0)
                {
                    return trimmed;
                }
            }

            return string.Empty;
        }

        private static bool IsValidHttpsUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
        }

        #endregion

        #endregion

    }
}
