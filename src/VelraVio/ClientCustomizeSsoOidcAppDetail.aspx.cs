/*
 * Backs an admin page for creating and editing one OIDC client registration that belongs to a
 * partner. On the first request, Page_Load reads the partner and the record id from the session
 * and keeps both in view state, so every postback handler works on the same record. SetDataFields
 * then fills the form with defaults or with the stored row. The save, duplicate, generate-secret
 * and clear-secret handlers each open their own Connection, reload the row by id, change it, write
 * it back and record an audit event. GetControls is the one place that validates the form and
 * copies it onto a TableOidcClient, using the static parsing helpers at the end.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections.Generic;
using System.Drawing;
using System.Security.Cryptography;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using ElsaRix.DirectoryServices.Oidc;

namespace VelraVio
{
    public partial class ClientCustomizeSsoOidcAppDetail : spCommonPage
    {
        /// <summary>
        /// Database key of the client being edited; -1 (or any value not above zero) means the page
        /// is creating a new client, which is what IsUpdate tests.
        /// </summary>
        private int _id = -1;
        /// <summary>
        /// Partner that owns the client; set on the first request and restored from view state on
        /// each postback, then used as the owner of new records and in every audit record.
        /// </summary>
        private int _partnerId = -1;

        /// <summary>
        /// Lifetime defaults shown for a new client, in seconds: 300 is 5 minutes, 3600 is one
        /// hour, 1209600 is fourteen days and 604800 is seven days.
        /// </summary>
        private const int DefaultIdTokenLifetimeSecs = 300;
        private const int DefaultAccessTokenLifetimeSecs = 3600;
        private const int DefaultRefreshTokenLifetimeSecs = 1209600;
        private const int DefaultAbsoluteSessionLifetimeSecs = 604800;
        /// <summary>
        /// Default ACR values placed in the form for new clients and quoted in the error
        /// GetControls shows when either ACR box is left blank.
        /// </summary>
        private const string DefaultAcrSingleFactor = "urn:spid:load:singlefactor";
        private const string DefaultAcrMultiFactor = "urn:spid:load:multifactor";

        /// <summary>
        /// Becomes true for a new client after its first successful save, when btnAction_Click
        /// assigns the inserted key to _id.
        /// </summary>
        public bool IsUpdate => _id > 0;

        protected void Page_Load(object sender, EventArgs e)
        {
            // The session and role check runs on every request, postbacks included, before any
            // page state is read.
            CheckSession(this.GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());

            SetCurrentTab(NavigationTabs.m_SSOTab, NavigationTabs.m_SSOTabAppSettings, null);

            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxPageHeader");

            // Labels, ids and form values are set only on the first request; on postbacks only the
            // two ids are read back, and the controls keep what the browser posted.
            if (!IsPostBack)
            {
                // Initial page data elements value...
                lblPageHeader.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxPageHeader");
                lblpdivClientSettings.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxdivClientSettings");
                btnImportClientMetadata.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxbtnImport");
                lblClientName.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxLabelClientName");
                lblClientType.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxLabelClientType");
                lblRedirectUris.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxLabelRedirectUris");
                lblPostLogoutUris.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxLabelPostLogoutUris");
                lblpdivScopesGrants.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxdivScopesGrants");
                lblAllowedScopes.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxLabelAllowedScopes");
                lblCustomScopes.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxLabelCustomScopes");
                lblAllowedGrants.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxLabelAllowedGrants");
                lblpdivOptions.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxdivOptions");
                lblRequirePkce.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxLabelRequirePkce");
                lblRequireConsent.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxLabelRequireConsent");
                lblAccessLifetime.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxLabelAccessLifetime");
                lblIdLifetime.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxLabelIdLifetime");
                lblRefreshLifetime.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxLabelRefreshLifetime");
                lblAbsoluteSession.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxLabelAbsoluteSession");
                lblAcrMultiFactor.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxLabelAcrMultiFactor");
                lblAcrSingleFactor.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxLabelAcrSingleFactor");
                lblOverrideRequestAcr.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxLabelOverrideRequestAcr");
                lblIpWhitelist.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxLabelIpWhitelist");
                lblFapiMode.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxLabelFapiMode");
                lblEnabled.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxLabelEnabled");
                lblpdivSecret.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxdivSecret");
                lblSecretStatus.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxLabelSecretStatus");
                btnGenerateSecret.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxbtnGenerateSecret");
                btnClearSecret.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxbtnClearSecret");
                lblNewSecret.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxLabelNewSecret");
                btnAction.Text = GetSystemMessage("GEN_ButtonSave");
                btnClose.Text = GetSystemMessage("GEN_ButtonClose");
                btnCopySecret.InnerText = GetSystemMessage("GEN_LabelCopy");
                btlDuplicate.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxbtnDuplicate");

                // The copy button's client script receives the rendered ClientIDs of the
                // new-secret textbox and the copied-message label, because those differ from the
                // server-side control names.
                btnCopySecret.Attributes.Add("onclick", "javascript:copyOidcSecret('" + tbxNewSecret.ClientID + "', '" + lblSecretCopied.ClientID + "'); return true");

                // Get partnerId from current admin user if user role is partner...
                if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
                    _partnerId = m_ospSession.PartnerId;
                else if (Session["FilterPartnerId"] != null)
                    _partnerId = (int)Session["FilterPartnerId"];
                else
                {
                    // Reached when a super admin has no FilterPartnerId in the session: there is
                    // no partner to scope the record to, so the request is audited and sent home
                    // instead of showing the form.
                    WriteRoleViolationAudit(this.GetType().Name, "invalid request"); // write role violation audit event
                    Response.Redirect("home.aspx", true);
                    return;
                }

                // Get ClientApp id...
                if (Session["FilterOidcClientId"] != null)
                    _id = (int)Session["FilterOidcClientId"];

                // Store in current view state
                this.ViewState["PartnerId"] = _partnerId;
                // Both ids are held in fields that start over on each request; the else branch
                // below reads them back on every postback, so handlers that run after Page_Load
                // see the same record.
                this.ViewState["Id"] = _id;

                // Duplicating needs a stored source record, so the button is only shown when
                // editing.
                btlDuplicate.Visible = IsUpdate;

                SetDataFields();
            }
            else
            {
                // These casts rely on the first request having stored both values in view state.
                _id = (int)this.ViewState["Id"];
                _partnerId = (int)this.ViewState["PartnerId"];
            }
        }

        /// <summary>
        /// Fills the form from constants for a new client, or from the stored row for an existing
        /// one; on the database path every early return still passes through finally, so the
        /// connection is always closed.
        /// </summary>
        private void SetDataFields()
        {
            if (!IsUpdate)
            {
                // Populate default values for a new client...
                ddlEnabled.PopulateEnabledDisabled("1");

                tbxAccessLifetime.Text = DefaultAccessTokenLifetimeSecs.ToString();
                tbxIdLifetime.Text = DefaultIdTokenLifetimeSecs.ToString();
                tbxRefreshLifetime.Text = DefaultRefreshTokenLifetimeSecs.ToString();
                tbxAbsoluteSession.Text = DefaultAbsoluteSessionLifetimeSecs.ToString();
                tbxAcrSingleFactor.Text = DefaultAcrSingleFactor;
                tbxAcrMultiFactor.Text = DefaultAcrMultiFactor;

                // Passing null shows the no-secret status; ApplyClientTypeState then shows or
                // hides the secret panel for whatever type the radio list currently holds.
                UpdateSecretStatus(null);
                ApplyClientTypeState();
                return;
            }

            // Each database operation on this page uses its own Connection, closed and disposed in
            // finally whether the work succeeds, returns early or throws.
            var connection = new Connection();
            try
            {
                if (!connection.Connect(false))
                {
                    DisplayFormErrorMsg(connection.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                    return;
                }
                connection.OpenConnection();

                // A null result means there is no row for _id; the form is left unfilled and an
                // error is shown.
                TableOidcClient client = new InterfaceOidcClient().GetOidcClient(connection, _id);
                if (client == null)
                {
                    DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgErrorNoRecordToUpdate"), Color.Red, phErrorMsgBoxLocal);
                    return;
                }

                tbxClientId.Text = client.ClientId;
                // The client id is locked once a record exists; it is what duplicates are checked
                // against and what audit records name.
                tbxClientId.Enabled = false;
                tbxClientName.Text = client.ClientName;

                tbxRedirectUris.Text = NormalizeToLines(client.RedirectUris);
                tbxPostLogoutUris.Text = NormalizeToLines(client.PostLogoutRedirectUris);
                tbxBackchannelLogoutUri.Text = client.BackchannelLogoutUri ?? string.Empty;
                tbxFrontchannelLogoutUri.Text = client.FrontchannelLogoutUri ?? string.Empty;

                // Known scopes tick their checkbox and the rest go to the custom-scopes box;
                // grants replace the whole grant selection.
                SetScopeSelections(client.AllowedScopes);
                SetGrantSelections(client.AllowedGrantTypes);

                chkRequirePkce.Checked = client.RequirePkce;
                chkRequireConsent.Checked = client.RequireConsent;

                // A null lifetime shows as an empty box, which TryParseOptionalLifetime turns back
                // into null on save, so an unset value stays unset.
                tbxAccessLifetime.Text = client.AccessTokenLifetimeSecs?.ToString() ?? string.Empty;
                tbxIdLifetime.Text = client.IdTokenLifetimeSecs?.ToString() ?? string.Empty;
                tbxRefreshLifetime.Text = client.RefreshTokenLifetimeSecs?.ToString() ?? string.Empty;
                tbxAbsoluteSession.Text = client.AbsoluteSessionLifetimeSecs?.ToString() ?? string.Empty;

                tbxAcrMultiFactor.Text = client.AcrMultiFactor ?? string.Empty;
                tbxAcrSingleFactor.Text = client.AcrSingleFactor ?? string.Empty;
                chkOverrideRequestAcr.Checked = client.OverrideRequestAcr;

                tbxIpWhitelist.Text = NormalizeToLines(client.IpWhitelist);
                chkFapiMode.Checked = client.FapiMode;

                ddlEnabled.PopulateEnabledDisabled(client.Enabled ? "1" : "0");

                // The client type is derived rather than read: a row with a secret hash loads as
                // Confidential and one without loads as Public, so a confidential client saved
                // without a generated secret reappears as Public.
                bool isConfidential = !StringExtensions.IsNullOrEmpty(client.ClientSecretHash);
                rblClientType.SelectedValue = isConfidential ? "Confidential" : "Public";

                UpdateSecretStatus(client);
                ApplyClientTypeState();
            }
            catch (Exception ex)
            {
                // Any exception during the load is shown as a form error rather than ending the
                // request.
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal);
            }
            finally
            {
                connection.CloseConnection();
                connection.Dispose();
            }
        }

        /// <summary>
        /// Re-applies the secret-panel and PKCE rules whenever the admin changes the client type.
        /// </summary>
        protected void rblClientType_SelectedIndexChanged(object sender, EventArgs e)
        {
            ApplyClientTypeState();
        }

        /// <summary>
        /// A public client cannot keep a secret; hide the secret panel and force PKCE on.
        /// </summary>
        private void ApplyClientTypeState()
        {
            // Any selected value other than "Public" is treated as confidential here.
            bool isPublic = rblClientType.SelectedValue == "Public";

            tblSecret.Visible = !isPublic;
            divSecretSeparator.Visible = !isPublic;

            if (isPublic)
            {
                chkRequirePkce.Checked = true;
                chkRequirePkce.Enabled = false;
            }
            else
            {
                // Switching back to confidential only re-enables the checkbox; it stays ticked
                // until the admin clears it.
                chkRequirePkce.Enabled = true;
            }
        }

        /// <summary>
        /// Only makes the import dialog visible on the next render; the upload itself is handled by
        /// btnConfirmImport_Click.
        /// </summary>
        protected void btnImportClientMetadata_Click(object sender, EventArgs e)
        {
            dlgImportClientMetadata.InitialState = EO.Web.DialogState.Visible;
        }

        protected void btnConfirmImport_Click(object sender, EventArgs e)
        {
            // Rejects a missing upload or a zero-length file before any parsing.
            if (fupClientMetadata.PostedFile == null || fupClientMetadata.FileContent.Length == 0)
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgImportEmpty"), Color.Red, phErrorMsgBoxLocal);
                return;
            }

            string json;
            // Reads the whole upload as text, with StreamReader detecting the encoding from a
            // byte-order mark and otherwise using UTF-8.
            using (var reader = new StreamReader(fupClientMetadata.PostedFile.InputStream))
            {
                json = reader.ReadToEnd();
            }

            OidcClientMetadata metadata;
            // A parser exception becomes a localized error with the exception message inserted,
            // and the form is left unchanged.
            try
            {
                metadata = OidcClientMetadataImporter.Parse(json);
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(string.Format(GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgImportFailed"), ex.Message), Color.Red, phErrorMsgBoxLocal);
                return;
            }

            // The imported values are only placed in the form; nothing is stored until Save is
            // pressed.
            ApplyImportedMetadata(metadata);
            AddToastSuccessMessage(this.Page, this.GetType(), GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgImportSucceeded"));
        }

        /// <summary>
        /// Overwrites only the fields the metadata supplies, so blank strings and empty lists leave
        /// the current form values in place.
        /// </summary>
        private void ApplyImportedMetadata(OidcClientMetadata metadata)
        {
            // An existing client's id is locked, so an imported id is applied only to a new
            // client.
            if (!IsUpdate && !string.IsNullOrWhiteSpace(metadata.ClientId))
                tbxClientId.Text = metadata.ClientId;

            if (!string.IsNullOrWhiteSpace(metadata.ClientName))
                tbxClientName.Text = metadata.ClientName;

            if (metadata.RedirectUris.Any())
                tbxRedirectUris.Text = string.Join(Environment.NewLine, metadata.RedirectUris);

            if (metadata.PostLogoutRedirectUris.Any())
                tbxPostLogoutUris.Text = string.Join(Environment.NewLine, metadata.PostLogoutRedirectUris);

            // Scopes and grants are joined with spaces and passed to the same helpers used on
            // load, which split them again and untick anything missing, so importing "openid
            // email" clears a previously ticked profile box.
            if (metadata.Scopes.Any())
                SetScopeSelections(string.Join(" ", metadata.Scopes));

            if (metadata.GrantTypes.Any())
                SetGrantSelections(string.Join(" ", metadata.GrantTypes));

            // The client type is always set from the metadata, even when other fields were absent,
            // and the PKCE and secret-panel rules are then re-applied.
            rblClientType.SelectedValue = metadata.IsPublicClient ? "Public" : "Confidential";
            ApplyClientTypeState();
        }

        /// <summary>
        /// Shows whether a secret exists, dated by the row's update time or, when that is null, its
        /// creation time; a null client or an empty hash gives the no-secret text.
        /// </summary>
        private void UpdateSecretStatus(TableOidcClient client)
        {
            if (client != null && !StringExtensions.IsNullOrEmpty(client.ClientSecretHash))
            {
                DateTime? secretDate = client.UpdatedAt ?? client.CreatedAt;
                // "u" is the universal sortable pattern yyyy-MM-dd HH:mm:ssZ, inserted into the
                // localized message.
                lblSecretStatusValue.Text = secretDate.HasValue
                    ? string.Format(GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgSecretConfigured"), secretDate.Value.ToString("u"))
                    : GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgSecretConfiguredNoDate");
            }
            else
            {
                lblSecretStatusValue.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgSecretNone");
            }
        }

        /// <summary>
        /// Saves the form: loads the stored row or starts a new one for the partner, lets
        /// GetControls validate the form and copy it onto the row, then updates or inserts, audits
        /// the outcome and reports it.
        /// </summary>
        protected void btnAction_Click(object sender, EventArgs e)
        {
            var connection = new Connection();
            try
            {
                if (!connection.Connect(false))
                {
                    DisplayFormErrorMsg(connection.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                    return;
                }
                connection.OpenConnection();

                var oidcClientDb = new InterfaceOidcClient();

                TableOidcClient client;
                if (IsUpdate)
                {
                    // Starting from the stored row keeps fields the form does not edit, such as
                    // the secret hash and salt, unless GetControls clears them for a public
                    // client.
                    client = oidcClientDb.GetOidcClient(connection, _id);
                    if (client == null)
                    {
                        DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgErrorNoRecordToUpdate"), Color.Red, phErrorMsgBoxLocal);
                        return;
                    }
                }
                else
                {
                    // A new client starts with only its partner set and has no secret, so it loads
                    // as Public until a secret is generated.
                    client = new TableOidcClient { PartnerId = _partnerId };
                }

                // GetControls has already shown the message for the first invalid field, so
                // nothing more is reported here.
                if (!GetControls(client))
                    return;

                // Captured before _id may change below, so the post-save branch reflects whether
                // this request started as an edit.
                bool isUpdate = IsUpdate;
                // Insert or update, then audit either way: success logs the field summary from
                // BuildAuditSummary at Informational severity, and failure logs the database error
                // at Major severity.
                bool result = isUpdate ? oidcClientDb.UpdateOidcClient(connection, client) : oidcClientDb.AddOidcClient(connection, client);

                // write client app setting event...
                WriteModifiedObjectAuditRecord(connection, _partnerId,
                    result ? AuditResultCode.Success : AuditResultCode.DatabaseError,
                    result ? AuditSeverity.Informational : AuditSeverity.Major,
                    AuditObjectType.SsoOidcApp,
                    isUpdate ? AuditObjectAction.Update : AuditObjectAction.Add,
                    client.ClientId,
                    result ? BuildAuditSummary(client) : oidcClientDb.GetLastError());

                if (!result)
                {
                    DisplayFormErrorMsg(oidcClientDb.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                }
                else
                {
                    if (!isUpdate)
                    {
                        // After an insert the page switches to edit mode: the new key goes to _id,
                        // view state and the session, so later postbacks and a reload open this
                        // record and the secret buttons accept it.
                        _id = client.Id;
                        this.ViewState["Id"] = _id;
                        Session["FilterOidcClientId"] = _id;
                        tbxClientId.Enabled = false;
                    }

                    AddToastSuccessMessage(this.Page, this.GetType(), GetSystemMessage("GEN_MsgRecordSaved"));

                    // Warn when the absolute session lifetime is shorter than the refresh token lifetime.
                    if (client.AbsoluteSessionLifetimeSecs.HasValue
                            && client.RefreshTokenLifetimeSecs.HasValue
                            && client.AbsoluteSessionLifetimeSecs.Value < client.RefreshTokenLifetimeSecs.Value)
                    {
                        // This is only a warning, since the save has already succeeded. With the
                        // defaults, 604800 < 1209600, so a new client saved with its lifetimes
                        // untouched triggers it.
                        AddToastWarningMessage(this.Page, this.GetType(),
                            GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgWarnAbsoluteSessionTooShort"));
                    }
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal);
            }
            finally
            {
                connection.CloseConnection();
                connection.Dispose();
            }
        }

        /// <summary>
        /// Only opens the dialog with an empty id box; the copy itself is made in
        /// btnConfirmDuplicate_Click.
        /// </summary>
        protected void btnDuplicate_Click(object sender, EventArgs e)
        {
            if (!IsUpdate)
                return;

            // Host the shared duplicate modal; ask for the new client id (must be unique;
            // the duplicated client gets a new generated secret if the source was confidential).
            tbxDuplicateClientId.Text = string.Empty;
            dlgDuplicateClient.InitialState = EO.Web.DialogState.Visible;
        }

        protected void btnConfirmDuplicate_Click(object sender, EventArgs e)
        {
            // Duplicating works from the stored row, so it needs an existing record.
            if (!IsUpdate)
                return;

            // The new id is trimmed; a blank id re-opens the dialog with the error in the dialog's
            // own message area so the admin can retry.
            string newClientId = tbxDuplicateClientId.Text.Trim();
            if (StringExtensions.IsNullOrEmpty(newClientId))
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgErrorClientIdRequired"), Color.Red, phErrorMsgBoxDuplicate);
                dlgDuplicateClient.InitialState = EO.Web.DialogState.Visible;
                return;
            }

            var connection = new Connection();
            try
            {
                if (!connection.Connect(false))
                {
                    DisplayFormErrorMsg(connection.GetLastError(), Color.Red, phErrorMsgBoxDuplicate);
                    dlgDuplicateClient.InitialState = EO.Web.DialogState.Visible;
                    return;
                }
                connection.OpenConnection();

                var oidcClientDb = new InterfaceOidcClient();

                // The copy is taken from the database row, not from the form, so unsaved edits on
                // the page are not carried over.
                TableOidcClient sourceClient = oidcClientDb.GetOidcClient(connection, _id);
                if (sourceClient == null)
                {
                    DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgErrorNoRecordToUpdate"), Color.Red, phErrorMsgBoxLocal);
                    return;
                }

                // Client ids must be unique within a partner...
                if (oidcClientDb.GetOidcClientByClientId(connection, _partnerId, newClientId) != null)
                {
                    // The existence check is scoped to _partnerId; a clash re-opens the dialog
                    // with the rejected id quoted.
                    DisplayFormErrorMsg(string.Format(GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgDuplicateClientIdExists"), newClientId), Color.Red, phErrorMsgBoxDuplicate);
                    dlgDuplicateClient.InitialState = EO.Web.DialogState.Visible;
                    return;
                }

                // Every configuration field is copied, the display name is set to the new client
                // id, and no secret value is copied.
                var newClient = new TableOidcClient
                {
                    PartnerId = sourceClient.PartnerId,
                    ClientId = newClientId,
                    ClientName = newClientId,
                    RedirectUris = sourceClient.RedirectUris,
                    PostLogoutRedirectUris = sourceClient.PostLogoutRedirectUris,
                    BackchannelLogoutUri = sourceClient.BackchannelLogoutUri,
                    FrontchannelLogoutUri = sourceClient.FrontchannelLogoutUri,
                    AllowedScopes = sourceClient.AllowedScopes,
                    AllowedGrantTypes = sourceClient.AllowedGrantTypes,
                    RequirePkce = sourceClient.RequirePkce,
                    RequireConsent = sourceClient.RequireConsent,
                    AccessTokenLifetimeSecs = sourceClient.AccessTokenLifetimeSecs,
                    IdTokenLifetimeSecs = sourceClient.IdTokenLifetimeSecs,
                    RefreshTokenLifetimeSecs = sourceClient.RefreshTokenLifetimeSecs,
                    AbsoluteSessionLifetimeSecs = sourceClient.AbsoluteSessionLifetimeSecs,
                    AcrMultiFactor = sourceClient.AcrMultiFactor,
                    AcrSingleFactor = sourceClient.AcrSingleFactor,
                    OverrideRequestAcr = sourceClient.OverrideRequestAcr,
                    IpWhitelist = sourceClient.IpWhitelist,
                    FapiMode = sourceClient.FapiMode,
                    Enabled = sourceClient.Enabled
                };

                // Confidential clients get a fresh secret on duplicate.
                if (!StringExtensions.IsNullOrEmpty(sourceClient.ClientSecretHash))
                {
                    // A confidential source gets a new 256-bit secret; only the salt and hash from
                    // OidcClientSecret.CreateHash are stored on the copy, and this handler does
                    // not display the plaintext.
                    string secret = GenerateSecret();
                    OidcClientSecret.CreateHash(secret, out string salt, out string hash);
                    newClient.ClientSecretSalt = salt;
                    newClient.ClientSecretHash = hash;
                }

                // The audit entry names the source client on success or holds the database error
                // on failure.
                bool result = oidcClientDb.AddOidcClient(connection, newClient);
                WriteModifiedObjectAuditRecord(connection, _partnerId,
                    result ? AuditResultCode.Success : AuditResultCode.DatabaseError,
                    result ? AuditSeverity.Informational : AuditSeverity.Major,
                    AuditObjectType.SsoOidcApp, AuditObjectAction.Add, newClientId,
                    result
                        ? $"Duplicated from client '{sourceClient.ClientId}'."
                        : oidcClientDb.GetLastError());

                if (!result)
                {
                    DisplayFormErrorMsg(oidcClientDb.GetLastError(), Color.Red, phErrorMsgBoxDuplicate);
                    dlgDuplicateClient.InitialState = EO.Web.DialogState.Visible;
                    return;
                }

                // The page stays on the source record; the new client is reported only in the
                // toast.
                AddToastSuccessMessage(this.Page, this.GetType(),
                    string.Format(GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgDuplicated"),
                        sourceClient.ClientName, newClientId));
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal);
            }
            finally
            {
                connection.CloseConnection();
                connection.Dispose();
            }
        }

        /// <summary>
        /// Validates the form in a fixed order and copies it onto client, returning false at the
        /// first problem after showing one message; the caller must not save when it returns false.
        /// </summary>
        private bool GetControls(TableOidcClient client)
        {
            string clientId = tbxClientId.Text.Trim();
            if (StringExtensions.IsNullOrEmpty(clientId))
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgErrorClientIdRequired"), Color.Red, phErrorMsgBoxLocal);
                return false;
            }

            string clientName = tbxClientName.Text.Trim();
            // A client name is optional, but one that is given must pass WebUtil.IsValidName, and
            // its label turns red when it fails.
            if (!StringExtensions.IsNullOrEmpty(clientName) && !WebUtil.IsValidName(clientName))
            {
                lblClientName.ForeColor = Color.Red;
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgInvalidClientNameStartCharacters"), Color.Red, phErrorMsgBoxLocal);
                return false;
            }

            // At least one redirect URI is required, and each line must pass IsValidRedirectUri;
            // the first bad line is quoted in the error.
            List<string> redirectUris = GetLines(tbxRedirectUris.Text);
            if (!redirectUris.Any())
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgErrorRedirectRequired"), Color.Red, phErrorMsgBoxLocal);
                return false;
            }

            foreach (string uri in redirectUris)
            {
                if (!IsValidRedirectUri(uri))
                {
                    DisplayFormErrorMsg(string.Format(GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgErrorRedirectInvalid"), uri), Color.Red, phErrorMsgBoxLocal);
                    return false;
                }
            }

            // openid must be among the ticked or custom scopes.
            var selectedScopes = GetSelectedScopes();
            if (!selectedScopes.Contains("openid"))
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgErrorOpenIdRequired"), Color.Red, phErrorMsgBoxLocal);
                return false;
            }

            var selectedGrants = cblAllowedGrants.Items.Cast<ListItem>()
                .Where(i => i.Selected).Select(i => i.Value).ToList();

            // Allowing the refresh_token grant requires the offline_access scope, so grants
            // "authorization_code refresh_token" with scopes "openid profile" are rejected.
            if (selectedGrants.Contains("refresh_token") && !selectedScopes.Contains("offline_access"))
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgErrorOfflineAccessRequired"), Color.Red, phErrorMsgBoxLocal);
                return false;
            }

            // Each lifetime may be blank (stored as null) or a positive integer; the || chain
            // stops at the first bad box, and one shared message covers all four.
            if (!TryParseOptionalLifetime(tbxAccessLifetime.Text, out int? accessTokenLifetime)
                || !TryParseOptionalLifetime(tbxIdLifetime.Text, out int? idTokenLifetime)
                || !TryParseOptionalLifetime(tbxRefreshLifetime.Text, out int? refreshTokenLifetime)
                || !TryParseOptionalLifetime(tbxAbsoluteSession.Text, out int? absoluteSession))
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgErrorLifetimeInvalid"), Color.Red, phErrorMsgBoxLocal);
                return false;
            }

            // Read once and used below both to force PKCE and to drop the secret.
            bool isPublicClient = rblClientType.SelectedValue == "Public";

            string backchannelLogoutUri = tbxBackchannelLogoutUri.Text.Trim();
            string frontchannelLogoutUri = tbxFrontchannelLogoutUri.Text.Trim();
            // The optional logout URIs follow the same https-or-local-http rule as redirect URIs.
            if (!StringExtensions.IsNullOrEmpty(backchannelLogoutUri) && !IsValidRedirectUri(backchannelLogoutUri))
            {
                DisplayFormErrorMsg(string.Format(GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgErrorRedirectInvalid"), backchannelLogoutUri), Color.Red, phErrorMsgBoxLocal);
                return false;
            }
            if (!StringExtensions.IsNullOrEmpty(frontchannelLogoutUri) && !IsValidRedirectUri(frontchannelLogoutUri))
            {
                DisplayFormErrorMsg(string.Format(GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgErrorRedirectInvalid"), frontchannelLogoutUri), Color.Red, phErrorMsgBoxLocal);
                return false;
            }

            // --- set values ---
            client.ClientId = clientId;
            client.ClientName = clientName;
            // Lists of URIs are stored newline-separated, while scopes and grants are stored
            // space-separated.
            client.RedirectUris = string.Join("\n", redirectUris);
            client.PostLogoutRedirectUris = string.Join("\n", GetLines(tbxPostLogoutUris.Text));
            client.BackchannelLogoutUri = StringExtensions.IsNullOrEmpty(backchannelLogoutUri) ? null : backchannelLogoutUri;
            client.FrontchannelLogoutUri = StringExtensions.IsNullOrEmpty(frontchannelLogoutUri) ? null : frontchannelLogoutUri;
            client.AllowedScopes = string.Join(" ", selectedScopes);
            client.AllowedGrantTypes = string.Join(" ", selectedGrants);
            // PKCE is forced for public clients here as well, so the rule holds whatever state the
            // disabled checkbox reports.
            client.RequirePkce = isPublicClient || chkRequirePkce.Checked;
            client.RequireConsent = chkRequireConsent.Checked;
            client.AccessTokenLifetimeSecs = accessTokenLifetime;
            client.IdTokenLifetimeSecs = idTokenLifetime;
            client.RefreshTokenLifetimeSecs = refreshTokenLifetime;
            client.AbsoluteSessionLifetimeSecs = absoluteSession;
            client.Enabled = ddlEnabled.SelectedValue == "1";

            string acrMultiFactor = tbxAcrMultiFactor.Text.Trim();
            string acrSingleFactor = tbxAcrSingleFactor.Text.Trim();
            // Both ACR values are required, and the message quotes the two defaults so the admin
            // can restore them.
            if (StringExtensions.IsNullOrEmpty(acrMultiFactor) || StringExtensions.IsNullOrEmpty(acrSingleFactor))
            {
                DisplayFormErrorMsg(string.Format(GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgErrorAcrRequired"), DefaultAcrMultiFactor, DefaultAcrSingleFactor), Color.Red, phErrorMsgBoxLocal);
                return false;
            }
            client.AcrMultiFactor = acrMultiFactor;
            client.AcrSingleFactor = acrSingleFactor;
            client.OverrideRequestAcr = chkOverrideRequestAcr.Checked;

            // Each non-blank line must be an IPv4 address or an IPv4 CIDR, and an empty list is
            // stored as null rather than as an empty string.
            List<string> ipEntries = GetLines(tbxIpWhitelist.Text);
            foreach (string entry in ipEntries)
            {
                if (!IsValidIpOrCidr(entry))
                {
                    DisplayFormErrorMsg(string.Format(GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgErrorIpWhitelistInvalid"), entry), Color.Red, phErrorMsgBoxLocal);
                    return false;
                }
            }
            client.IpWhitelist = ipEntries.Any() ? string.Join("\n", ipEntries) : null;

            client.FapiMode = chkFapiMode.Checked;

            // Saving as Public removes any stored secret. Saving as Confidential leaves the hash
            // and salt as loaded, so a new client has none until btnGenerateSecret_Click runs.
            if (isPublicClient)
            {
                client.ClientSecretHash = null;
                client.ClientSecretSalt = null;
            }

            return true;
        }

        /// <summary>
        /// Creates a new secret for a stored client, saves only its salt and hash, and shows the
        /// plaintext in pnlNewSecret. A new client must be saved first because the secret is
        /// written to its existing row.
        /// </summary>
        protected void btnGenerateSecret_Click(object sender, EventArgs e)
        {
            if (!IsUpdate)
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgSaveBeforeSecret"), Color.Red, phErrorMsgBoxLocal);
                return;
            }

            var connection = new Connection();
            try
            {
                if (!connection.Connect(false))
                {
                    DisplayFormErrorMsg(connection.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                    return;
                }
                connection.OpenConnection();

                var oidcClientDb = new InterfaceOidcClient();

                TableOidcClient client = oidcClientDb.GetOidcClient(connection, _id);
                if (client == null)
                {
                    DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgErrorNoRecordToUpdate"), Color.Red, phErrorMsgBoxLocal);
                    return;
                }

                string clientSecret = GenerateSecret();
                OidcClientSecret.CreateHash(clientSecret, out string clientSecretSalt, out string clientSecretHash);
                client.ClientSecretSalt = clientSecretSalt;
                client.ClientSecretHash = clientSecretHash;

                // The audit record is written only after a successful update; a failed update just
                // shows the database error.
                if (!oidcClientDb.UpdateOidcClient(connection, client))
                {
                    DisplayFormErrorMsg(oidcClientDb.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                    return;
                }

                WriteModifiedObjectAuditRecord(connection, _partnerId, AuditResultCode.Success,
                    AuditSeverity.Informational, AuditObjectType.SsoOidcApp, AuditObjectAction.Update,
                    client.ClientId, "Client secret generated (new value set).");

                // Generating a secret implies a confidential client...
                rblClientType.SelectedValue = "Confidential";
                // The type switch re-shows the secret panel and re-enables the PKCE box before the
                // status label is refreshed from the updated row.
                ApplyClientTypeState();
                UpdateSecretStatus(client);

                // ...and reveal the one-time plaintext (persisted value is the hash).
                pnlNewSecret.Visible = true;
                // The database keeps only the salt and hash, so this textbox is the only place the
                // generated value appears.
                tbxNewSecret.Text = clientSecret;
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal);
            }
            finally
            {
                connection.CloseConnection();
                connection.Dispose();
            }
        }

        /// <summary>
        /// Removes the secret from a stored client and forces PKCE on the row itself, matching the
        /// public-client rule that ApplyClientTypeState enforces on the form.
        /// </summary>
        protected void btnClearSecret_Click(object sender, EventArgs e)
        {
            if (!IsUpdate)
                return;

            var connection = new Connection();
            try
            {
                if (!connection.Connect(false))
                {
                    DisplayFormErrorMsg(connection.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                    return;
                }
                connection.OpenConnection();

                var oidcClientDb = new InterfaceOidcClient();

                TableOidcClient client = oidcClientDb.GetOidcClient(connection, _id);
                if (client == null)
                {
                    DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizeSsoOidcApp_aspxMsgErrorNoRecordToUpdate"), Color.Red, phErrorMsgBoxLocal);
                    return;
                }

                client.ClientSecretHash = null;
                client.ClientSecretSalt = null;
                client.RequirePkce = true;

                if (!oidcClientDb.UpdateOidcClient(connection, client))
                {
                    DisplayFormErrorMsg(oidcClientDb.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                    return;
                }

                WriteModifiedObjectAuditRecord(connection, _partnerId, AuditResultCode.Success,
                    AuditSeverity.Informational, AuditObjectType.SsoOidcApp, AuditObjectAction.Update,
                    client.ClientId, "Client secret cleared (value removed).");

                // No secret means this is now a (forced-PKCE) public client...
                rblClientType.SelectedValue = "Public";
                ApplyClientTypeState();
                UpdateSecretStatus(client);

                // Hides any plaintext shown by an earlier generate, since it no longer matches a
                // stored secret.
                pnlNewSecret.Visible = false;
                tbxNewSecret.Text = string.Empty;

                AddToastSuccessMessage(this.Page, this.GetType(), GetSystemMessage("GEN_MsgRecordSaved"));
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal);
            }
            finally
            {
                connection.CloseConnection();
                connection.Dispose();
            }
        }

        /// <summary>
        /// Returns to the SSO client list without saving.
        /// </summary>
        protected void btnAction_Close(object sender, EventArgs e)
        {
            Response.Redirect("clientcustomizesso.aspx", true);
        }

        /// <summary>
        /// Ticks the scope boxes named in a space-, comma-, tab- or newline-separated list, puts
        /// unmatched tokens in the custom-scopes box and drops "address" in any case. For example,
        /// "openid, billing Address" ticks openid when it is listed and leaves "billing" as the
        /// custom text.
        /// </summary>
        private void SetScopeSelections(string allowedScopes)
        {
            var tokens = (allowedScopes ?? string.Empty)
                .Split(new char[] { ' ', ',', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                // 'address' is intentionally not supported by SurePass; never surface it in custom scopes.
                .Where(s => !IsUnsupportedScope(s)).ToList();

            var custom = new List<string>();
            foreach (string token in tokens)
            {
                ListItem item = cblAllowedScopes.Items.FindByValue(token);
                if (item != null)
                    item.Selected = true;
                else
                    custom.Add(token);
            }

            // Clear scopes the client no longer allows.
            foreach (ListItem item in cblAllowedScopes.Items)
            {
                // A second pass unticks items missing from the list, so the result replaces the
                // current selection rather than adding to it.
                if (!tokens.Contains(item.Value))
                    item.Selected = false;
            }

            tbxCustomScopes.Text = string.Join(" ", custom);
        }

        /// <summary>
        /// Ticks exactly the grants listed, using the same separators; values with no matching
        /// checkbox are ignored and not shown anywhere.
        /// </summary>
        private void SetGrantSelections(string allowedGrants)
        {
            var tokens = (allowedGrants ?? string.Empty)
                .Split(new char[] { ' ', ',', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            foreach (ListItem item in cblAllowedGrants.Items)
            {
                item.Selected = tokens.Contains(item.Value);
            }
        }

        /// <summary>
        /// All selected scopes = checked items from cblAllowedScopes plus the custom scopes textbox.
        /// </summary>
        private List<string> GetSelectedScopes()
        {
            // Checked items come first, in list order, followed by custom tokens that are not
            // already present.
            var scopes = cblAllowedScopes.Items.Cast<ListItem>()
                .Where(i => i.Selected).Select(i => i.Value).ToList();

            // Any 'address' scope typed into the custom list is dropped, not honoured.
            foreach (string custom in (tbxCustomScopes.Text ?? string.Empty)
                .Split(new char[] { ' ', ',', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!IsUnsupportedScope(custom) && !scopes.Contains(custom))
                    scopes.Add(custom);
            }

            return scopes;
        }

        /// <summary>
        /// 'address' is intentionally unsupported by SurePass, so it cannot be selected and is never
        /// persisted even if it was configured on the client before this policy.
        /// </summary>
        private static bool IsUnsupportedScope(string scope)
        {
            return string.Equals(scope, "address", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits on CR and LF, trims each line and drops blank ones, so " a \r\n\r\nb " gives
        /// ["a", "b"] and null gives an empty list.
        /// </summary>
        private static List<string> GetLines(string text)
        {
            return (text ?? string.Empty)
                .Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToList();
        }

        /// <summary>
        /// Builds the success audit text with one entry per field, each labelled with the page's
        /// localized label text; the client type is derived from the secret hash, as on load.
        /// </summary>
        private string BuildAuditSummary(TableOidcClient client)
        {
            var sb = new StringBuilder();
            sb.Append(FormatAuditModificationChangeItem(lblClientName.Text, client.ClientName, isRecordSummary: true));
            sb.Append(FormatAuditModificationChangeItem(lblClientType.Text, StringExtensions.IsNullOrEmpty(client.ClientSecretHash) ? "Public" : "Confidential", isRecordSummary: true));
            sb.Append(FormatAuditModificationChangeItem(lblRedirectUris.Text, NormalizeToLines(client.RedirectUris), isRecordSummary: true));
            sb.Append(FormatAuditModificationChangeItem(lblPostLogoutUris.Text, NormalizeToLines(client.PostLogoutRedirectUris), isRecordSummary: true));
            sb.Append(FormatAuditModificationChangeItem(lblAllowedScopes.Text, client.AllowedScopes, isRecordSummary: true));
            sb.Append(FormatAuditModificationChangeItem(lblAllowedGrants.Text, client.AllowedGrantTypes, isRecordSummary: true));
            sb.Append(FormatAuditModificationChangeItem(lblRequirePkce.Text, client.RequirePkce, isRecordSummary: true));
            sb.Append(FormatAuditModificationChangeItem(lblRequireConsent.Text, client.RequireConsent, isRecordSummary: true));
            sb.Append(FormatAuditModificationChangeItem(lblAccessLifetime.Text, client.AccessTokenLifetimeSecs?.ToString() ?? string.Empty, isRecordSummary: true));
            sb.Append(FormatAuditModificationChangeItem(lblIdLifetime.Text, client.IdTokenLifetimeSecs?.ToString() ?? string.Empty, isRecordSummary: true));
            sb.Append(FormatAuditModificationChangeItem(lblRefreshLifetime.Text, client.RefreshTokenLifetimeSecs?.ToString() ?? string.Empty, isRecordSummary: true));
            sb.Append(FormatAuditModificationChangeItem(lblAbsoluteSession.Text, client.AbsoluteSessionLifetimeSecs?.ToString() ?? string.Empty, isRecordSummary: true));
            sb.Append(FormatAuditModificationChangeItem(lblAcrMultiFactor.Text, client.AcrMultiFactor ?? string.Empty, isRecordSummary: true));
            sb.Append(FormatAuditModificationChangeItem(lblAcrSingleFactor.Text, client.AcrSingleFactor ?? string.Empty, isRecordSummary: true));
            sb.Append(FormatAuditModificationChangeItem(lblOverrideRequestAcr.Text, client.OverrideRequestAcr, isRecordSummary: true));
            sb.Append(FormatAuditModificationChangeItem(lblIpWhitelist.Text, NormalizeToLines(client.IpWhitelist), isRecordSummary: true));
            sb.Append(FormatAuditModificationChangeItem(lblFapiMode.Text, client.FapiMode, isRecordSummary: true));
            sb.Append(FormatAuditModificationChangeItem(lblEnabled.Text, client.Enabled, isRecordSummary: true));
            return sb.ToString();
        }

        /// <summary>
        /// Splits on newlines, spaces and tabs and rejoins with Environment.NewLine, so a value
        /// stored newline- or space-separated shows one entry per line; null gives an empty string.
        /// </summary>
        private static string NormalizeToLines(string value)
        {
            var lines = (value ?? string.Empty)
                .Split(new char[] { '\r', '\n', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(Environment.NewLine, lines);
        }

        private static bool IsValidRedirectUri(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri parsed))
                return false;

            if (parsed.Scheme == Uri.UriSchemeHttps)
                return true;

            // http is allowed for localhost development/testing only...
            return parsed.Scheme == Uri.UriSchemeHttp
                && (parsed.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || parsed.IsLoopback);
        }

        /// <summary>
        /// Accepts a bare IPv4 address or an IPv4 CIDR (x.x.x.x/n).
        /// </summary>
        private static bool IsValidIpOrCidr(string entry)
        {
            if (string.IsNullOrWhiteSpace(entry))
                return false;

            int slashPos = entry.IndexOf('/');
            if (slashPos < 0)
                return IsValidIpv4(entry);

            string addrPart = entry.Substring(0, slashPos);
            string prefixPart = entry.Substring(slashPos + 1);

            if (!IsValidIpv4(addrPart))
                return false;

            return int.TryParse(prefixPart, out int prefix) && prefix >= 0 && prefix <= 32;
        }

        /// <summary>
        /// IPAddress.TryParse also accepts IPv6, so the address-family check is what limits entries
        /// to IPv4.
        /// </summary>
        private static bool IsValidIpv4(string value)
        {
            return IPAddress.TryParse(value, out IPAddress parsed)
                && parsed.AddressFamily == AddressFamily.InterNetwork;
        }

        /// <summary>
        /// Blank text is valid and yields null; otherwise the trimmed text must parse as an int
        /// above zero. So " 3600 " gives 3600, while "0", "-1", "1.5" and values beyond the int
        /// range return false.
        /// </summary>
        private static bool TryParseOptionalLifetime(string text, out int? value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(text))
                return true;

            if (int.TryParse(text.Trim(), out int parsed) && parsed > 0)
            {
                value = parsed;
                return true;
            }
            return false;
        }

        /// <summary>
        /// 256 bits of CSPRNG material, encoded as URL-safe base64 without padding.
        /// </summary>
        private static string GenerateSecret()
        {
            // 32 bytes encode to 44 base64 characters ending in one '='. Replacing '+' and '/'
            // with '-' and '_' and removing the '=' leaves 43 URL-safe characters.
            byte[] secretBytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(secretBytes);
            }
            return Convert.ToBase64String(secretBytes)
                .Replace("+", "-")
                .Replace("/", "_")
                .Replace("=", string.Empty);
        }
    }
}
