/*
 * Adds a partner API key or edits an existing one: its login, access key, description and
 * permission list. Page_Load resolves the partner (own partner for non-super-admins,
 * Session["FilterPartnerId"] for super admins, who are redirected without it) and the key id
 * (Session["ApiKeyId"] unless the query Id is -1). Both ids are kept in ViewState for postbacks.
 * On first load, SetDataFields fetches the key and SetControls lays the form out for add or update
 * mode; the permission grid is then built from stored rights. On save, GetControls validates the
 * form and copies it into a TablePartnerApi, which is inserted or updated and audited. A
 * successful insert switches the page into update mode by recording the new id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using EO.Web;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;


namespace VelraVio {
    public partial class ClientDetailKeys : spCommonPage {
        /// <summary>
        /// -1 means adding a new key; any other value is the id of the key being edited.
        /// </summary>
        private int _apiId = -1;

        private int _partnerId = -1;

        /// <summary>
        /// True only for a positive id. SetPageTitle uses it to choose between the add and update
        /// wording.
        /// </summary>
        public bool IsUpdate {
            get { return _apiId > 0; }
        }

        #region Form Methods

        protected void Page_Load(object sender, EventArgs e) {
            CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());

            if (!IsPostBack) {
                // Non-super-admins always work on their own partner. A super admin must arrive
                // with a filter partner in the session.
                if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser)) {
                    _partnerId = m_ospSession.PartnerId;
                } else {
                    if (Session["FilterPartnerId"] != null) {
                        _partnerId = (int) Session["FilterPartnerId"];
                    } else {
                        WriteRoleViolationAudit(GetType().Name, "invalid request");
                        // Redirect with true ends the request; the return keeps the method's flow
                        // explicit.
                        Response.Redirect("clientdetail.aspx", true);
                        return;
                    }
                }

                // The query value is compared only with -1. Worked cases: ?Id=-1 always opens add
                // mode; any other Id with Session["ApiKeyId"]=12 edits key 12; with no session id
                // the page stays in add mode.
                if (Request.QueryString["Id"].ToInt32() == -1) {
                    _apiId = -1;
                } else if (Session["ApiKeyId"] != null) {
                    _apiId = (int) Session["ApiKeyId"];
                }

                // Fields reset on every request, so these ViewState entries are what restore both
                // ids in the postback branch below.
                ViewState["PartnerId"] = _partnerId;
                ViewState["PartnerApiId"] = _apiId;

                btnCopyLoginName.InnerText = GetSystemMessage("GEN_LabelCopy");
                // The script gets the text box's and the "copied" label's client ids, so the copy
                // works in the browser without a postback.
                btnCopyLoginName.Attributes.Add("onclick",
                    "javascript:copyToClipboard('" + tbxAuth_Server_Login_Name.ClientID + "', '" +
                    lblLoginCopied.ClientID + "'); return true");

                btnCopyLoginPass.InnerText = GetSystemMessage("GEN_LabelCopy");
                btnCopyLoginPass.Attributes.Add("onclick",
                    "javascript:copyToClipboard('" + tbxAuth_Server_Login_Password.ClientID + "', '" +
                    lblPasswordCopied.ClientID + "'); return true");

                btnNewPassword.Text = GetSystemMessage("GEN_ButtonNew");
                lblpdivLoginCredentials.Text = GetSystemMessage("frmTitleClientDetailKeysAdd_aspxLabelDivLoginCredentials");
                lblAuth_Server_Login_Name.Text = GetSystemMessage("frmTitleClientDetailKeysAdd_aspxLabelAuthServerLoginName");
                lblAuth_Server_Login_Password.Text = GetSystemMessage("frmTitleClientDetailKeysAdd_aspxLabelAuthServerLoginPassword");
                lblCreatedDate.Text = GetSystemMessage("frmTitleClientDetailKeysAdd_aspxLabelCreatedOn");


                lblKeyName.Text = GetSystemMessage("frmTitleClientDetailKeysAdd_aspxLabelKeyName");

                lblLastAccessedDate.Text = GetSystemMessage("frmTitleClientDetailKeysAdd_aspxLabelLastAccessedDate");
                lblLastAccessedFrom.Text = GetSystemMessage("frmTitleClientDetailKeysAdd_aspxLabelLastAccessedFrom");
                lblpdivAccessRights.Text = GetSystemMessage("frmTitleClientDetailKeyAdd_aspxLabelDivAccessRights");
                lblAccessPermissions.Text = GetSystemMessage("frmTitleClientDetailKeysAdd_aspxLabelPermissionTemplates");
                btnClose.Text = GetSystemMessage("GEN_ButtonClose");
                btlClose.Text = GetSystemMessage("GEN_ButtonClose");

                // Runs before BuildPermissionsGrid, which reads _partnerId and _apiId. In add mode
                // it also fills ddlAccessPermissions.
                SetDataFields();

                Grid1.Columns[0].HeaderText = GetSystemMessage("GEN_LabelGridAllow");
                Grid1.Columns[1].HeaderText = GetSystemMessage("GEN_LabelApiPermission");
                Grid1.Columns[2].HeaderText = GetSystemMessage("GEN_LabelApiMethod");
                Grid1.Columns[3].HeaderText = GetSystemMessage("GEN_LabelApiCategory");

                BuildPermissionsGrid();
            } else {
                // GetControls turns a label red on a failed check, and ViewState would keep that
                // colour. Resetting the labels here clears the marks from an earlier attempt.
                lblKeyName.ForeColor = Color.Black;
                lblAuth_Server_Login_Name.ForeColor = Color.Black;
                lblAuth_Server_Login_Password.ForeColor = Color.Black;

                _partnerId = (int) ViewState["PartnerId"];
                _apiId = (int) ViewState["PartnerApiId"];
            }

            // Runs on every request, after the ids are known, so the title matches add or update
            // mode.
            SetPageTitle();
        }

        protected void btnAction_Click(object sender, EventArgs e) {
            var conn = new Connection();
            var partnerApiInterface = new InterfacePartnerApi();

            try {
                if (conn.Connect(false)) {
                    conn.OpenConnection();

                    // Update path: the stored record is read fresh and the form is laid over it.
                    // Login, partner and creator stay as stored; only rights, key (when changed)
                    // and description come from the form.
                    if (_apiId != -1) {
                        var partnerApi = partnerApiInterface.GetPartnerApi(conn, _partnerId, _apiId);

                        if (partnerApi == null) {
                            AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientDetailKeysSaveFailed"));
                            // The finally block still closes the connection. The SetPageTitle call
                            // at the end is skipped, but Page_Load has already set the title.
                            return;
                        } else if (GetControls(partnerApi)) {
                            var ret = partnerApiInterface.UpdatePartnerApi(conn, partnerApi);

                            if (ret) {
                                AddToastSuccessMessage(Page, GetType(), GetSystemMessage("ClientDetailKeysSaveSucceeded"));
                                lblPageHeader.Text = GetSystemMessage("frmTitleClientDetailKeysUpdate_aspxLabelUpdateClient").Replace("%1",
                                    partnerApi.Description);
                            } else {
                                AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientDetailKeysSaveFailed"));
                            }

                            // The audit is logged with the key description whether or not the
                            // update worked.
                            WriteModifiedObjectAuditRecord(conn,
                                _partnerId,
                                ret ? AuditResultCode.Success : AuditResultCode.DatabaseError,
                                ret ? AuditSeverity.Informational : AuditSeverity.Error,
                                AuditObjectType.PartnerApi,
                                AuditObjectAction.Update,
                                partnerApi.Description, 
                                ret ? string.Empty : partnerApiInterface.GetLastError());
                        }
                    } else {
                        var partnerApi = new TablePartnerApi();

                        if (GetControls(partnerApi)) {
                            // Descriptions must be unique per partner. The check uses the
                            // untrimmed text from tbxKeyName.
                            if (partnerApiInterface.PartnerApiAlreadyExists(conn, _partnerId, partnerApi.Description)) {
                                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientDetailKeysAdd_aspxLabelKeyAlreadyExists").Replace("%1",
                                        partnerApi.Description),
                                    Color.Red, phErrorMsgBoxLocal);
                                return;
                            }


                            var ret = partnerApiInterface.InsertPartnerApi(conn, partnerApi);

                            if (ret) {
                                AddToastSuccessMessage(Page, GetType(), GetSystemMessage("ClientDetailKeysAddSucceeded"));
                                lblPageHeader.Text = GetSystemMessage("frmTitleClientDetailKeysUpdate_aspxLabelUpdateClient").Replace("%1",
                                    partnerApi.Description);
                                // The id read from partnerApi after the insert becomes the page's
                                // key id. Saving it in ViewState makes the next save take the
                                // update path instead of inserting again.
                                _apiId = partnerApi.Id;

                                ViewState["PartnerId"] = partnerApi.PartnerId;
                                ViewState["PartnerApiId"] = _apiId;

                                // With _apiId now set, SetControls switches the form to update
                                // mode and shows the new key masked.
                                SetControls(partnerApi);
                            } else {
                                AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientDetailKeysAddFailed"));
                            }

                            WriteModifiedObjectAuditRecord(conn, _partnerId,
                                ret ? AuditResultCode.Success : AuditResultCode.DatabaseError,
                                ret ? AuditSeverity.Informational : AuditSeverity.Error,
                                AuditObjectType.PartnerApi,
                                AuditObjectAction.Add,
                                partnerApi.Description, 
                                ret ? string.Empty : partnerApiInterface.GetLastError());
                        }
                    }
                } else {
                    AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientDetailKeysSaveFailed"));
                }
            } catch (Exception) {
                AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientDetailKeysSaveFailed"));
            } finally {
                conn.CloseConnection();
            }

            // Repeated here because a successful insert changes _apiId from -1, which switches the
            // title to the update wording.
            SetPageTitle();
        }

        protected void btnClose_Click(object sender, EventArgs e) {
            Response.Redirect("clientdetail.aspx");
        }

        protected void btnNewPassword_Click(object sender, EventArgs e) {
            // This only changes the box. On an update, the new value is saved only when the form
            // is submitted, because it no longer matches the masked text.
            tbxAuth_Server_Login_Password.Text = Util.GenerateStrongPassword(40, false);
            btnCopyLoginPass.Visible = true;
        }

        protected void ddlAccessPermissions_SelectedIndexChanged(object sender, EventArgs e) {
            BuildPermissionsGrid(true);
        }

        /// <summary>
        /// With fromTemplate the rows come from the permission template chosen in
        /// ddlAccessPermissions; otherwise they come from the rights stored for _partnerId and
        /// _apiId. Enum.IsDefined on a string checks for an exact member name, so an unknown value
        /// returns early and leaves the grid as it was.
        /// </summary>
        private void BuildPermissionsGrid(bool fromTemplate = false) {
            var conn = new Connection();

            try {
                if (conn.Connect(false)) {
                    conn.OpenConnection();

                    if (fromTemplate) {
                        var apiPermissionTemplate = ddlAccessPermissions.SelectedValue;
                        if (!Enum.IsDefined(typeof(ApiPermissionTemplatesEnum), apiPermissionTemplate)) {
                            return;
                        }
                        Grid1.DataSource = WebUtil.BuildApiKeyPermissionsGrid(apiPermissionTemplate);
                        Grid1.DataBind();
                    } else {
                        Grid1.DataSource = WebUtil.BuildApiKeyPermissionsGrid(conn, _partnerId, _apiId);
                        Grid1.DataBind();
                    }
                } else {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                }
            } catch (Exception e) {
                DisplayFormErrorMsg(e.Message, Color.Red, phErrorMsgBoxLocal);
            } finally {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Each checked row's key is taken as an ApiPermissionsEnum member name and stored as its
        /// number; keys that are not member names are skipped. Example: checked members with values
        /// 3 and 5 give "3;5", and no checked rows give an empty string.
        /// </summary>
        private string GetAccessRights() {
            // Get the permissions from the selected items
            var selectedItems = new List<int>();
            foreach (GridItem gridItem in Grid1.CheckedItems) {
                var permission = gridItem.Key.ToString();
                if (Enum.IsDefined(typeof(ApiPermissionsEnum), permission)) {
                    var apiPermission = (ApiPermissionsEnum) Enum.Parse(typeof(ApiPermissionsEnum), permission);
                    selectedItems.Add((int) apiPermission);
                }
            }

            return string.Join(";", selectedItems);
        }

        /// <summary>
        /// Getthe contrls data
        /// </summary>
        private bool GetControls(TablePartnerApi partnerApi) {
            // Only new keys are validated, in this order: login, password, key name. The first
            // failure shows its message, marks its label red and returns false without touching
            // partnerApi.
            if (_apiId == -1) {
                if (tbxAuth_Server_Login_Name.Text.IsNullOrEmpty()) {
                    DisplayFormErrorMsg(GetSystemMessage("frmTitleClientDetailKeyAdd_aspxMsgNoKeyName"), Color.Red,
                        phErrorMsgBoxLocal);
                    lblAuth_Server_Login_Name.ForeColor = Color.Red;
                    return false;
                }

                if (tbxAuth_Server_Login_Password.Text.IsNullOrEmpty()) {
                    DisplayFormErrorMsg(GetSystemMessage("frmTitleClientDetailKeys_aspxMsgNoKeyPassword"), Color.Red, phErrorMsgBoxLocal);
                    lblAuth_Server_Login_Password.ForeColor = Color.Red;
                    return false;
                }

                if (tbxKeyName.Text.Trim().IsNullOrEmpty()) {
                    DisplayFormErrorMsg(GetSystemMessage("frmTitleClientDetailKeys_aspxMsgNoKeyName"), Color.Red, phErrorMsgBoxLocal);
                    lblKeyName.ForeColor = Color.Red;
                    return false;
                }

                partnerApi.AccessLogin = tbxAuth_Server_Login_Name.Text.Trim();
                partnerApi.CreatedByPartnerUserId = m_ospSession.CurrentUser.Id;
                partnerApi.PartnerId = _partnerId;
            }

            partnerApi.AccessRights = GetAccessRights();
            // On update the box holds the masked key unless a new password was generated; the
            // masked text is never saved over the stored key.
            var accessKey = tbxAuth_Server_Login_Password.Text.Trim();
            // In update mode the box normally holds the masked key SetControls showed, for example
            // 13 masked characters for a 40-character key (Length / 3). A match means the user did
            // not change it, so the stored key is kept. The || short-circuits, so the mask is
            // never computed on a new, empty TablePartnerApi.
            if (_apiId == -1 || accessKey != partnerApi.AccessKey.Mask(partnerApi.AccessKey.Length / 3, '*')) {
                partnerApi.AccessKey = accessKey;
            }
            // Set in both modes from the untrimmed box text.
            partnerApi.Description = tbxKeyName.Text;


            return true;
        }

        /// <summary>
        /// Lays out the form for add or update mode from _apiId. The copy-password and new-password
        /// buttons, and key-name editing, appear only when adding.
        /// </summary>
        private void SetControls(TablePartnerApi partnerApi) {
            btnCopyLoginPass.Visible = _apiId == -1;
            btnNewPassword.Visible = _apiId == -1;

            tbxKeyName.Enabled = _apiId == -1;

            if (_apiId == -1) {
                trPermissionOptions.Visible = true;
                btnAction.Text = GetSystemMessage("GEN_ButtonAdd");
                btlSave.Text = GetSystemMessage("GEN_ButtonAdd");

                // New keys start with the DefaultPermissions template selected in the dropdown.
                ddlAccessPermissions.PopulateApiPermissions(ApiPermissionTemplatesEnum.DefaultPermissions.ToString());

                // Both the login and the password of a new key are pre-filled with 40-character
                // generated strings, which the user can keep or replace.
                tbxAuth_Server_Login_Password.Text = Util.GenerateStrongPassword(40, false);
                tbxAuth_Server_Login_Name.Text = Util.GenerateStrongPassword(40, false);
            } else {
                btnAction.Text = GetSystemMessage("GEN_ButtonUpdate");
                btlSave.Text = GetSystemMessage("GEN_ButtonUpdate");

                // Stored times are converted to the signed-in user's time zone; a key that has
                // never been used shows an empty last-access date.
                tbxCreatedDate.Text = partnerApi.CreatedDate.ConvertServerTimeToLocalTime(m_ospSession.TimeZone).ToString();
                tbxLastAccessedDate.Text = partnerApi.LastAccessedDate.HasValue
                    ? partnerApi.LastAccessedDate.Value.ConvertServerTimeToLocalTime(m_ospSession.TimeZone).ToString()
                    : string.Empty;
                tbxLastAccessedFrom.Text = !partnerApi.LastAccessedIP.IsNullOrEmpty()
                    ? partnerApi.LastAccessedIP
                    : string.Empty;
                tbxKeyName.Text = partnerApi.Description;
                // The key is shown masked; GetControls relies on this exact masked text to tell an
                // untouched key from a new one.
                tbxAuth_Server_Login_Password.Text =
                    partnerApi.AccessKey.Mask(partnerApi.AccessKey.Length / 3, '*');
                tbxAuth_Server_Login_Name.Text = partnerApi.AccessLogin;
            }
        }

        /// <summary>
        /// Loads the key for editing (or an empty one when adding) and fills the form through
        /// SetControls. A key id that does not resolve for this partner is audited as a failed view
        /// and the user is redirected to clientdetail.aspx.
        /// </summary>
        private void SetDataFields() {
            var conn = new Connection();
            var partnerApiInterface = new InterfacePartnerApi();

            try {
                if (conn.Connect(false)) {
                    // Non-super-admins fall back to their own partner if no partner has been set
                    // yet.
                    if ((_partnerId == -1) && !SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser)) {
                        _partnerId = m_ospSession.PartnerId;
                    }

                    conn.OpenConnection();

                    var partnerApi = new TablePartnerApi();

                    if (_apiId != -1) {
                        partnerApi = partnerApiInterface.GetPartnerApi(conn, _partnerId, _apiId);

                        if (partnerApi == null) {
                            WriteModifiedObjectAuditRecord(conn,
                                _partnerId,
                                AuditResultCode.DatabaseError,
                                AuditSeverity.Error,
                                AuditObjectType.PartnerApi,
                                AuditObjectAction.View,
                                _apiId.ToString(),
                                "Application key invalid.",
                                AuditAction.ApiAccessCheck);
                            Response.Redirect("clientdetail.aspx");
                            return;
                        }
                    }

                    SetControls(partnerApi);

                    if (_apiId != -1) {
                        // The record is read again so a successful-view audit entry can be written
                        // after the controls are filled.
                        partnerApi = partnerApiInterface.GetPartnerApi(conn, _partnerId, _apiId);
                        WriteModifiedObjectAuditRecord(conn,
                            _partnerId,
                            AuditResultCode.Success,
                            AuditSeverity.Informational,
                            AuditObjectType.PartnerApi,
                            AuditObjectAction.View,
                            partnerApi.Description,
                            " Application key retrieved.");
                    }
                } else {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                }
            } catch (Exception e) {
                DisplayFormErrorMsg(e.Message, Color.Red, phErrorMsgBoxLocal);
            } finally {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// The update title and header use the current text of tbxKeyName, so after a save they
        /// show the description just entered.
        /// </summary>
        private void SetPageTitle() {
            SetCurrentTab(SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser)
                ? NavigationTabs.m_ClientTab
                : NavigationTabs.m_HomeTab, NavigationTabs.m_ClientTabUpdate);

            if (IsUpdate) {
                lblPageHeader.Text = GetSystemMessage("frmTitleClientDetailKeysUpdate_aspxLabelUpdateClient").Replace("%1",
                    tbxKeyName.Text);
                Title = GetSystemMessage("frmTitlePrefix") + " :: " +
                        GetSystemMessage("frmTitleClientDetailKeysUpdate_aspx").Replace("%1", tbxKeyName.Text);
            } else {
                Title = GetSystemMessage("frmTitlePrefix") + " :: " +
                        GetSystemMessage("frmTitleClientDetailKeysAdd_aspx");
                lblPageHeader.Text = GetSystemMessage("frmTitleClientDetailKeysAdd_aspx");
            }
        }

        #endregion Methods
    }
}
