/*
 * Adds, updates or copies one partner's single sign-on role and sets which of the partner's users
 * belong to it. Page_Load resolves the partner id. On first load it also takes the role id from
 * the query string or session, fills the user grid and loads the fields through SetDataFields. The
 * role id is kept across postbacks in ViewState under PartnerRoleId. btnAction_Click checks the
 * form through GetControls, saves the role, saves the checked grid users through UpdateUsers and
 * writes an audit record. A copy shows the source role's values under a prefixed name but resets
 * the stored id to -1, so saving it inserts a new role.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Web.UI.WebControls;

using EO.Web;

using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Extensions;

using VelraVio.utilities.eo;

using System.Text;
using System.Web.UI;
using SyleLioClassLib.Enums;

namespace VelraVio
{
    public partial class ClientSsoRoleDetail : spCommonPage
    {
        /// <summary>
        /// Role being edited; -1 (or any value not above zero) means a new role, as IsUpdate shows.
        /// </summary>
        private int _id = -1;
        /// <summary>
        /// Stays -1 when a super admin has no FilterPartnerId in session, because this page does
        /// not redirect in that case.
        /// </summary>
        private int _partnerId = -1;
        /// <summary>
        /// Only true on the first load that consumes the FilterPartnerCopy session flag; it is
        /// never restored on postbacks.
        /// </summary>
        private bool _copy = false;
        public bool IsUpdate { get { return _id > 0; } }

        protected void Page_Load(object sender, System.EventArgs e)
        {
            // ensure user is logged in
            CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());

            // Super admins may change the selected partnerId to edit another partner
            if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
            {
                // Users who are not super admins are always limited to their own session partner,
                // whatever the session filter holds.
                _partnerId = m_ospSession.PartnerId;
            }
            // If Super admin, use the partnerId selected in the session
            else if (Session["FilterPartnerId"] != null)
            {
                _partnerId = (int)Session["FilterPartnerId"];
            }

            if (IsPostBack == false)
            {
                // Get the role id from the querystring or the session
                if (Request.QueryString["Id"] != null)
                {
                    // A query-string Id takes precedence over the session value set by the role
                    // list page.
                    _id = ((string)Request.QueryString["Id"]).ToInt32();
                }
                else if (Session["FilterPartnerRoleId"] != null)
                {
                    // The unboxing cast throws if the session holds anything other than a boxed
                    // int; the catch leaves _id at -1, so the page opens as a new role.
                    try
                    {
                        _id = (int)Session["FilterPartnerRoleId"];
                    }
                    catch
                    {
                        // do nothing - default to new role
                    }
                }

                if (Session["FilterPartnerCopy"] != null)
                {
                    // The flag is cleared at once so that a later visit to this page does not open
                    // as a copy again.
                    _copy = true;
                    Session["FilterPartnerCopy"] = null;
                }

                this.SetCurrentTab(NavigationTabs.m_SSOTab, IsUpdate == false ? NavigationTabs.m_SSOTabNewRole : NavigationTabs.m_SSOTabUpdateRole);

                // Stored before SetDataFields runs, so a copy's reset of this value to -1 in
                // SetDataFields overwrites it rather than being overwritten.
                this.ViewState["PartnerRoleId"] = _id;

                // Initial conditions.
                lblRole_Name.Text = GetSystemMessage("frmTitleClientSSOPolicyDetailAdd_aspxLabelName");
                lblDescription.Text = GetSystemMessage("frmTitleClientSSOPolicyDetailAdd_aspxLabelDescription");
                lblpdivRoleSettings.Text = GetSystemMessage("frmTitleClientSSOPolicyDetailAdd_aspxlpdivSettings");
                lblpdivRoleUsers.Text = GetSystemMessage("frmTitleClientSSOPolicyDetailAdd_aspxlpdivRoleUsers");
                btnClose.Text = GetSystemMessage("GEN_ButtonClose");
                btlClose.Text = GetSystemMessage("GEN_ButtonClose");
                /////////////////////////////
                // Build the Grid header's //
                Grid1.Columns[0].HeaderText = "<input type=\"checkbox\" onclick=\"check_all();\" />";
                Grid1.Columns[2].HeaderText = GetSystemMessage("GEN_LabelLoginName");
                Grid1.Columns[3].HeaderText = GetSystemMessage("GEN_LabelStatus");
                Grid1.Columns[1].HeaderText = GetSystemMessage("frmTitleClientSSORoleDetailAdd_aspxLableRoleUsers");
                /////////////////////////////
                BuildPartnerUserDeviceGrid();
                // Runs after the grid is built; for an existing role it also checks that the role
                // belongs to the current partner.
                this.SetDataFields();
            }
            else
            {
                // Reset the labels back to black
                lblRole_Name.ForeColor = System.Drawing.Color.Black;
                // Labels turned red by a failed check in GetControls on the previous postback are
                // reset before the new check.
                lblDescription.ForeColor = System.Drawing.Color.Black;
                // Fields are rebuilt on each request, so the role id must come back from
                // ViewState; after a copy it is -1, so the save inserts.
                _id = (int)this.ViewState["PartnerRoleId"];
            }
            this.SetCurrentTab(NavigationTabs.m_SSOTab, IsUpdate == false ? NavigationTabs.m_SSOTabNewRole : NavigationTabs.m_SSOTabUpdateRole);
            // On a copy's first load _id still holds the source id, so SetPageTitle relies on
            // _copy to show Add mode.
            SetPageTitle();
        }

        protected void btnAction_Click(object sender, System.EventArgs e)
        {
            var _conn = new Connection();
            var _intf = new InterfacePartnerSsoRoles();
            // PartnerId is filled in for the insert path; the update path replaces this object
            // with the stored record.
            var _status = new TablePartnerSSORoles()
            {
                PartnerId = _partnerId
            };
            try
            {
                if (_conn.Connect(false))
                {
                    _conn.OpenConnection();
                    // then get changed values and if needed do a database update or insert
                    // setup status record
                    string _newSettings;
                    if (IsUpdate)
                    {
                        // The record is reloaded from the database so the ownership check below
                        // uses the stored PartnerId, not anything posted by the form.
                        _status = _intf.FindPartnerSsoRolesById(_conn, _id);
                        if (_status == null)
                        {
                            DisplayFormErrorMsg(_intf.GetLastError(), Color.Red, (PlaceHolder)null);
                        }
                        else if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) &&
                                 _status.PartnerId != _partnerId)
                        {
                            // Without this check, a non-super-admin could update another partner's
                            // role by posting its id.
                            WriteRoleViolationAudit(GetType().Name, "invalid request");
                            Response.Redirect("home.aspx", false);
                            return;
                        }
                        else
                        {
                            // The header uses the stored name, read before GetControls overwrites
                            // _status.Name with the edited one.
                            lblPageHeader.Text = GetSystemMessage("frmTitleClientSSORoleDetailUpdate_aspx").Replace("%1", _status.Name.ToString());
                            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleClientSSORoleDetailUpdate_aspx").Replace("%1", _status.Name.ToString());
                            // On a failed check GetControls has already shown the message; the
                            // return still runs the finally block, but SetPageTitle at the end is
                            // skipped.
                            if (!GetControls(_conn, _status, out _newSettings))
                            {
                                return;
                            }

                            bool _retVal = _intf.UpdatePartnerSsoRoles(_conn, _status);

                            if (_retVal)
                            {
                                // User membership is saved only after the role row itself was
                                // updated.
                                var usersUpdated = UpdateUsers(_conn);
                                if (usersUpdated)
                                    AddToastSuccessMessage(Page, GetType(), GetSystemMessage("RoleUpdateSucceeded"));
                                else
                                    AddToastErrorMessage(Page, GetType(), GetSystemMessage("RoleUpdateFailed"));
                                // write audit entry
                                WriteModifiedObjectAuditRecord(
                                    _conn,
                                    _partnerId,
                                    usersUpdated ? AuditResultCode.Success : AuditResultCode.DatabaseError,
                                    usersUpdated ? AuditSeverity.Informational : AuditSeverity.Warning,
                                    AuditObjectType.SsoRole,
                                    AuditObjectAction.Update,
                                    _status.Name,
                                    usersUpdated ? _newSettings : _intf.GetLastError());
                            }
                            else
                            {
                                // When the role update fails, no users are saved and no audit
                                // record is written.
                                DisplayFormErrorMsg(_intf.GetLastError(), Color.Red, (PlaceHolder)null);
                            }
                        }
                    }
                    else
                    {
                        if (!GetControls(_conn, _status, out _newSettings))
                        {
                            return;
                        }
                        // insert role
                        if (_intf.InsertPartnerSsoRoles(_conn, _status))
                        {
                            // The id is read from _status after the insert and must be set before
                            // UpdateUsers, which links users to _id; ViewState makes the next
                            // postback an update.
                            _id = _status.Id;
                            ViewState["PartnerRoleId"] = _id;
                            var _retVal = UpdateUsers(_conn);
                            if (_retVal)
                                AddToastSuccessMessage(Page, GetType(), GetSystemMessage("RoleAddSucceeded"));
                            else
                                AddToastErrorMessage(Page, GetType(), GetSystemMessage("RoleAddFailed"));
                            // Success and failure are both audited; on failure the detail text is
                            // the role interface's last error instead of the settings string.
                            WriteModifiedObjectAuditRecord(
                                _conn,
                                _partnerId,
                                _retVal ? AuditResultCode.Success : AuditResultCode.DatabaseError,
                                _retVal ? AuditSeverity.Informational : AuditSeverity.Warning,
                                AuditObjectType.SsoRole,
                                AuditObjectAction.Add,
                                _status.Name,
                                _retVal ? _newSettings : _intf.GetLastError());
                            // Reloads the fields and header using the new id, now in update mode
                            // since _copy is false on a postback.
                            SetDataFields();
                            SetPageTitle();
                        }
                        else
                        {
                            DisplayFormErrorMsg(_intf.GetLastError(), Color.Red, (PlaceHolder)null);
                        }
                    }
                }
                else
                {
                    DisplayFormErrorMsg(_conn.GetLastError(), Color.Red,
                        (PlaceHolder)null);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red,
                    (PlaceHolder)null);
            }
            finally
            {
                // Runs on every path, including the early returns inside the try.
                _conn.CloseConnection();
            }
            SetPageTitle();
        }

        protected void btnAction_Close(object sender, System.EventArgs e)
        {
            // Passing false lets the request finish normally instead of aborting the thread.
            Response.Redirect("clientssoroles.aspx", false);
        }

        #region Private Methods

        /// <summary>
        /// Build a grid of the partner's users for the role
        /// </summary>
        private void BuildPartnerUserDeviceGrid()
        {
            var _conn = new Connection();
            try
            {
                if (_conn.Connect(false))
                {
                    _conn.OpenConnection();
                    // For a new role _id is -1; the grid binds the first table of the returned
                    // data set.
                    var _dataSet = WebUtil.BuildClientSsoRoleUserGridEx(_conn, _partnerId, _id);
                    Grid1.DataSource = _dataSet.Tables[0];
                    Grid1.DataBind();
                }
                else
                {
                    DisplayFormErrorMsg(_conn.GetLastError(), Color.Red,
                        (PlaceHolder)null);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red,
                    (PlaceHolder)null);
            }
            finally
            {
                _conn.CloseConnection();
            }
        }

        protected bool CheckSsoRoleName(Connection conn, int partnerId, string roleName)
        {
            // Reports a name as taken whenever the lookup for this partner returns a record.
            return new InterfacePartnerSsoRoles().GetPartnerSsoAppRolesByPartnerIdByRoleName(conn, partnerId, roleName) != null;
        }

        private bool GetControls(Connection conn, TablePartnerSSORoles partnerSSORoles, out string newSettings)
        {
            StringBuilder _sb = new StringBuilder();

            // The out parameter must be assigned before any early return; failures therefore hand
            // back an empty string.
            newSettings = _sb.ToString();

            // Validate role name.
            if (tbxRole_NameData.Text.IsNullOrEmpty())
            {
                lblRole_Name.ForeColor = Color.Red;
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSSOPolicyDetailUpdate_aspxMsgNoRoleName"), Color.Red, (PlaceHolder)null, false);
                return false;
            }

            // Rejects names that start with a digit or with a minus sign followed by a digit, such
            // as "5abc" or "-3x"; "-abc" passes. The length check keeps "-" alone from indexing
            // past the end.
            if (char.IsDigit(tbxRole_NameData.Text[0]) ||
               (tbxRole_NameData.Text.Length >= 2 && tbxRole_NameData.Text[0] == '-' && char.IsDigit(tbxRole_NameData.Text[1])))
            {
                lblRole_Name.ForeColor = Color.Red;
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSSOPolicyDetailUpdate_aspxMsgNoRoleNameInvalid"), Color.Red);
                return false;
            }

            // The duplicate check runs for new roles and for renames only, so saving a role under
            // its own name does not find itself; the compare is case-sensitive, so a case-only
            // change counts as a rename.
            if (!IsUpdate || (IsUpdate && !tbxRole_NameData.Text.Equals(partnerSSORoles.Name)))
            {
                if (CheckSsoRoleName(conn, _partnerId, tbxRole_NameData.Text))
                {
                    lblRole_Name.ForeColor = Color.Red;
                    DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSSOPolicyDetailUpdate_aspxMsgRoleNameAlreadyInUse"), Color.Red, (PlaceHolder)null, false);
                    return false;
                }
            }
            // Assigned before the description check, so when the description fails the passed
            // object already holds the new name; callers return without saving in that case.
            partnerSSORoles.Name = tbxRole_NameData.Text;
            _sb.Append(FormatAuditModificationChangeItem(lblRole_Name.Text, tbxRole_NameData.Text, true));

            // Validate description.
            if (tbxDescription.Text.Length > 2000)
            {
                lblDescription.ForeColor = Color.Red;
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSSOPolicyDetailUpdate_aspxMsgRoleDescriptionToBig"), Color.Red, (PlaceHolder)null, false);
                return false;
            }
            partnerSSORoles.Description = tbxDescription.Text;
            _sb.Append(FormatAuditModificationChangeItem(lblDescription.Text, tbxDescription.Text, true));

            // Holds both label/value audit items only when every check has passed.
            newSettings = _sb.ToString();

            return true;
        }

        /// <summary>
        /// Populate fields from the database
        /// </summary>
        private void SetDataFields()
        {
            // Talk to DB
            Connection _dbConnection = new Connection();
            InterfacePartnerSsoRoles _intf = new InterfacePartnerSsoRoles();
            try
            {
                if (_dbConnection.Connect(false))
                {
                    _dbConnection.OpenConnection();
                    // New role: nothing to load
                    if (IsUpdate == false)
                    {
                        // A new role has nothing to load, and SetControls ignores null.
                        SetControls(null);
                    }
                    else
                    {
                        // Retrieve the data from the database

                        TablePartnerSSORoles _partnerSSORoles = _intf.FindPartnerSsoRolesById(_dbConnection, _id);
                        if (_partnerSSORoles != null)
                        {
                            if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) &&
                                _partnerSSORoles.PartnerId != _partnerId)
                            {
                                WriteRoleViolationAudit(GetType().Name, "invalid request");
                                // The redirect does not end the response, so the return is what
                                // stops the fields from being filled with another partner's role.
                                Response.Redirect("home.aspx", false);
                                return;
                            }

                            var _name = string.Empty;
                            if (_copy)
                            {
                                // A copy of a role named Sales becomes the copy label, a space,
                                // then Sales.
                                _name = GetSystemMessage("frmTitleClientSSORoleDetailLabelCopy_aspx") + " ";
                            }
                            if (!_partnerSSORoles.Name.IsNullOrEmpty())
                            {
                                _name += _partnerSSORoles.Name;
                            }
                            _partnerSSORoles.Name = _name;
                            if (_copy)
                            {
                                // Only ViewState is reset; _id keeps the source id for the rest of
                                // this request.
                                this.ViewState["PartnerRoleId"] = -1;
                            }
                            else
                            {
                                // A copy gets no update header here; SetPageTitle gives it the Add
                                // header instead.
                                lblPageHeader.Text = GetSystemMessage("frmTitleClientSSORoleDetailUpdate_aspx").Replace("%1", _name);
                                Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleClientSSORoleDetailUpdate_aspx").Replace("%1", _name);
                            }
                            
                            SetControls(_partnerSSORoles);
                        }
                        else
                        {
                            // A lookup that returns null leaves the fields empty and shows the
                            // interface's error.
                            DisplayFormErrorMsg(_intf.GetLastError(), Color.Red, (PlaceHolder)null);
                        }
                    }
                }
                else
                {
                    DisplayFormErrorMsg(_dbConnection.GetLastError(), Color.Red,
                        (PlaceHolder)null);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red,
                    (PlaceHolder)null);
            }
            finally
            {
                _dbConnection.CloseConnection();
            }
        }

        private void SetControls(TablePartnerSSORoles partnerSSORoles)
        {
            if (partnerSSORoles != null)
            {
                // Empty values are skipped, so the text boxes keep whatever the markup gave them.
                if (!partnerSSORoles.Name.IsNullOrEmpty())
                {
                    tbxRole_NameData.Text = partnerSSORoles.Name;
                }
                if (!partnerSSORoles.Description.IsNullOrEmpty())
                {
                    tbxDescription.Text = partnerSSORoles.Description;
                }
            }
        }

        private void SetPageTitle()
        {
            // Update mode does not set the title or header here; SetDataFields and btnAction_Click
            // set them from the role name.
            if (IsUpdate == true && _copy == false)
            {
                btnAction.Text = GetSystemMessage("GEN_ButtonUpdate");
                hplNew.Visible = true;
                btnAction.Text = GetSystemMessage("GEN_ButtonUpdate");
                btlSave.Text = GetSystemMessage("GEN_ButtonUpdate");
            }
            else
            {
                btnAction.Text = GetSystemMessage("GEN_ButtonAdd");
                // Used both for new roles and for the first load of a copy.
                Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleClientSSORoleDetailAdd_aspx");
                lblPageHeader.Text = GetSystemMessage("frmTitleClientSSORoleDetailAdd_aspx");
                hplNew.Visible = false;
                btnAction.Text = GetSystemMessage("GEN_ButtonAdd");
                btlSave.Text = GetSystemMessage("GEN_ButtonAdd");

            }
        }

        private bool UpdateUsers(Connection conn)
        {
            ArrayList _checkedItems = new ArrayList();
            // Each checked row's key is converted to a user id; unchecked rows are left out of the
            // list.
            foreach (GridItem item in Grid1.CheckedItems)
            {
                int _itemId = item.Key.ToString().ConvertIdToInt32();
                _checkedItems.Add(_itemId);
            }

            InterfacePartnerSsoRolesUsers _partnerControlsRoleUsers = new InterfacePartnerSsoRolesUsers();

            // The full set of checked ids is sent in one call together with the partner and role
            // id.
            var _retVal = _partnerControlsRoleUsers.UpdateAllPartnerPoliciesUsers(conn, _partnerId, _id, _checkedItems);
            if (_retVal == false)
            {
                // Errors from this call are shown here; callers only turn the result into a toast
                // and an audit result.
                DisplayFormErrorMsg(_partnerControlsRoleUsers.GetLastError(), Color.Red, (PlaceHolder)null, false);
            }
            return _retVal;
        }

        #endregion
    }
}
