/*
 * Lets an admin view and edit one partner's FIDO UAF policy, stored as JSON text. Page_Load checks
 * the session and admin role, then works out the partner: non-super-admins are pinned to their own
 * partner, and super admins use Session["FilterPartnerId"], which the partner dropdown sets.
 * _partnerId is not kept in ViewState, so every request rebuilds it this way. SetDataFields and
 * SetJson fill the JSON box and create an empty policy record when none exists; btnAction_Click
 * then saves over that record and writes an audit entry. Each handler opens its own Connection and
 * closes it in a finally block.
 */
using System;
using System.Drawing;
using System.Web.UI.WebControls;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;

namespace VelraVio {
    public partial class ClientCustomizeUaf : spCommonPage {
        /// <summary>
        /// -1 means no partner was resolved; SetDataFields treats it as an invalid request. The
        /// page object is new on each request, so this starts at -1 every time until Page_Load sets
        /// it.
        /// </summary>
        private int _partnerId = -1;

        protected void Page_Load(object sender, EventArgs e) {
            CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());
            // The title message has a %1 slot, which is blanked here because the partner name is
            // not yet known.
            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleFidoUAF_aspx").Replace("%1", string.Empty);

            IsSuperAdmin = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser);
            SetCurrentTab(IsSuperAdmin ? NavigationTabs.m_ClientTab : NavigationTabs.m_HomeTab, NavigationTabs.m_ClientTabUpdateSettingsUAF);

            if (!IsPostBack) {
                lblPageHeader.Text = GetSystemMessage("GEN_LabelFidoUAF");
                // The button's onclick runs pasteFromClipboard in the browser and returns true, so
                // the postback still goes ahead.
                btnPaste.Attributes.Add("onclick", "javascript:pasteFromClipboard(); return true");

                if (Session["FilterPartnerId"] != null) {
                    _partnerId = (int) Session["FilterPartnerId"];
                }

                // Worked cases: a non-super-admin always gets m_ospSession.PartnerId, even if a
                // filter is in the session. A super admin with no filter keeps -1, which sends
                // them home through SetDataFields.
                if (!IsSuperAdmin) {
                    _partnerId = m_ospSession.PartnerId;
                } else if (Session["FilterPartnerId"] != null) {
                    _partnerId = (int) Session["FilterPartnerId"];
                }

                if (IsSuperAdmin) {
                    lblClient.Text = GetSystemMessage("GEN_LabelPartner");
                    // LoadPartners preselects _partnerId in ddlClient, so it must run after the
                    // partner has been resolved above.
                    LoadPartners();
                }

                btnAction.Text = GetSystemMessage("GEN_ButtonSaveChanges");
                btnPaste.Text = GetSystemMessage("GEN_ButtonPaste");
                SetDataFields(_partnerId);
            } else {
                // On postback a non-super-admin is pinned to their own partner; a super admin takes
                // the partner from the session when it is set.
                if (!IsSuperAdmin) {
                    _partnerId = m_ospSession.PartnerId;
                } else if (Session["FilterPartnerId"] != null) {
                    _partnerId = (int) Session["FilterPartnerId"];
                }
            }
        }

        protected void btlClose_Click(object sender, EventArgs e) {
            Response.Redirect("clientdetail.aspx", false);
        }

        /// <summary>
        /// Saves only over an existing policy record for _partnerId. SetJson normally inserts one
        /// on the first load, so a missing record is reported as a failed update, with no audit
        /// entry.
        /// </summary>
        protected void btnAction_Click(object sender, EventArgs e) {
            Connection conn = new Connection();

            try {
                if (conn.Connect(false)) {
                    conn.OpenConnection();

                    // Check to see if UAF Policy already exists. If so, get the current Policy json.
                    InterfaceFidoUAFPolicy interfaceFidoUafPolicy = new InterfaceFidoUAFPolicy();
                    // _partnerId here was rebuilt by Page_Load for this postback, not carried in
                    // ViewState.
                    TableFIDOPolicyJson policyJson = interfaceFidoUafPolicy.GetUafPolicyByPartnerId(conn, _partnerId);

                    if (policyJson != null) {
                        // Update the record
                        policyJson.Json = tbxPolicyJson.Text;

                        var ret = interfaceFidoUafPolicy.UpdateFidoUafPolicy(conn, policyJson);
                        if (ret) {
                            AddToastSuccessMessage(Page, GetType(), GetSystemMessage("ClientCustomizeUAFUpdateSucceeded"));
                        } else {
                            AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientCustomizeUAFUpdateFailed"));
                        }

                        // The audit is written whether or not the update worked. The interface's
                        // last error is recorded only on failure.
                        WriteModifiedObjectAuditRecord(conn,
                            _partnerId,
                            ret ? AuditResultCode.Success : AuditResultCode.DatabaseError,
                            ret ? AuditSeverity.Informational : AuditSeverity.Error,
                            AuditObjectType.Partner,
                            AuditObjectAction.Update,
                            "UAF",
                            ret ? string.Empty : interfaceFidoUafPolicy.GetLastError(),
                            null
                        );
                    } else {
                        AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientCustomizeUAFUpdateFailed"));
                    }
                }
            } catch (Exception) {
                AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientCustomizeUAFUpdateFailed"));
            } finally {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Intentionally empty on the server; the paste itself is done by the onclick script set in
        /// Page_Load.
        /// </summary>
        protected void btnPaste_Click(object sender, EventArgs e) {
        }

        protected void ddlClient_SelectedIndexChanged(object sender, EventArgs e) {
            // Storing the choice in the session lets the next postback's Page_Load pick the same
            // partner for a super admin.
            _partnerId = ddlClient.SelectedValue.ToInt32();
            Session["FilterPartnerId"] = _partnerId;

            var conn = new Connection();
            try {
                if (conn.Connect(false)) {
                    conn.OpenConnection();

                    // Reloads only the JSON box. The page header keeps whatever partner name it
                    // last showed; the ddlFilter handler goes through SetDataFields and refreshes
                    // both.
                    SetJson(conn, _partnerId);
                } else {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red);
                }
            } catch (Exception ex) {
                DisplayFormErrorMsg(ex.Message, Color.Red);
            } finally {
                conn.CloseConnection();
            }
        }

        protected void ddlFilter_SelectedIndexChanged(object sender, EventArgs e) {
            // This also reads ddlClient, so both selection handlers take the partner from the same
            // dropdown.
            _partnerId = ddlClient.SelectedValue.ToInt32();
            Session["FilterPartnerId"] = _partnerId;

            SetDataFields(_partnerId);
        }

        private void LoadPartners() {
            Connection conn = new Connection();

            try {
                if (conn.Connect(false)) {
                    conn.OpenConnection();

                    SyleLioControlUtility.PopulatePartner(
                        conn,
                        ddlClient,
                        _partnerId,
                        false
                    );
                } else {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red);
                }
            } catch (Exception e) {
                DisplayFormErrorMsg(e.Message, Color.Red);
            } finally {
                conn.CloseConnection();
            }
        }

        private void SetDataFields(int partnerId) {
            Connection conn = new Connection();

            // Redirect with false does not end the request, so the return is what stops the
            // database work below from running.
            if (partnerId == -1) {
                WriteRoleViolationAudit(GetType().Name, "invalid request");
                Response.Redirect("home.aspx", false);
                return;
            }

            try {
                if (conn.Connect(false)) {
                    conn.OpenConnection();

                    lblpdivPolicyMatchCriteria.Text = GetSystemMessage("frmTitleFidoUAF_aspxLabelpdivLicenseKey");

                    // Only super admins see the partner's name in the header's %1 slot; everyone
                    // else gets it blanked.
                    lblPageHeader.Text = !SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser)
                        ? GetSystemMessage("GEN_LabelFidoUAF").Replace("%1", string.Empty)
                        : GetSystemMessage("GEN_LabelFidoUAF").Replace("%1",
                            WebUtil.GetPartnerName(conn, partnerId));
                    
                    SetJson(conn, partnerId);
                } else {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red);
                }
            } catch (Exception e) {
                DisplayFormErrorMsg(e.Message, Color.Red);
            } finally {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Fills tbxPolicyJson for partnerId and guarantees a policy row exists afterwards, so a
        /// later save finds a record to update. It uses the caller's open connection and does not
        /// close it.
        /// </summary>
        private void SetJson(Connection conn, int partnerId) {
            // Check to see if UAF Policy already exists. If so, get the current Policy json.
            InterfaceFidoUAFPolicy interfaceFidoUafPolicy = new InterfaceFidoUAFPolicy();
            TableFIDOPolicyJson policyJson = interfaceFidoUafPolicy.GetUafPolicyByPartnerId(conn, partnerId);
            // The box is cleared first, so switching to a partner with no JSON does not leave the
            // previous partner's text showing.
            tbxPolicyJson.Text = string.Empty;

            if (policyJson == null) {
                // If UAF Policy doesn't exist, create a new record for the partner
                policyJson = new TableFIDOPolicyJson {
                    PartnerId = partnerId
                };
                // The new row carries only the partner id, so the box stays empty. The insert's
                // result is not checked.
                interfaceFidoUafPolicy.InsertFidoUafPolicy(conn, policyJson);
            } else if (!policyJson.Json.IsNullOrEmpty()) {
                tbxPolicyJson.Text = policyJson.Json;
            }
        }
    }
}
