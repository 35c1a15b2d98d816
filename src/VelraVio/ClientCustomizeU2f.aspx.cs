/*
 * Manages the allowed origins (facets) stored for each U2F app ID of a tenant. The tenant id lives
 * in _partnerId and is rebuilt on every request. A non-super-admin is pinned to their session
 * partner, while a super admin's tenant comes from Session["FilterPartnerId"], which the tenant
 * drop-down writes. The first load fills the app ID list and the grid. Add, delete and save each
 * open a Connection, call the FIDO facet list data layer, refresh the list or grid, report through
 * toast messages and close the connection in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;

namespace VelraVio
{
    public partial class ClientCustomizeU2f : spCommonPage
    {
        /// <summary>
        /// -1 means no tenant is resolved; SetDataFields treats it as an invalid request and
        /// redirects. The value is rebuilt on each request because page fields do not survive
        /// postbacks.
        /// </summary>
        private int _partnerId = -1;

        protected void Page_Load(object sender, EventArgs e)
        {
            CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());
            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleFidoU2F_aspx").Replace("%1", string.Empty);
            IsSuperAdmin = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser);
            SetCurrentTab(IsSuperAdmin ? NavigationTabs.m_ClientTab : NavigationTabs.m_HomeTab, NavigationTabs.m_ClientTabUpdateSettingsU2F);
            if (!IsPostBack)
            {
                lblPageHeader.Text = GetSystemMessage("GEN_LabelFidoU2F");
                if (Session["FilterPartnerId"] != null)
                {
                    _partnerId = (int)Session["FilterPartnerId"];
                }

                // Any user who is not a super admin always gets their own tenant, even when the
                // session filter holds another one.
                if (!IsSuperAdmin)
                {
                    _partnerId = m_ospSession.PartnerId;
                }
                else if (Session["FilterPartnerId"] != null)
                {
                    _partnerId = (int)Session["FilterPartnerId"];
                }

                if (IsSuperAdmin)
                {
                    lblClient.Text = GetSystemMessage("GEN_LabelPartner");
                    // Only super admins get the tenant drop-down filled; LoadPartners passes
                    // _partnerId as the current tenant.
                    LoadPartners();
                }

                lblAppId.Text = GetSystemMessage("frmTitleFidoU2F_aspxLabelAppId");
                btnNew.Text = GetSystemMessage("GEN_ButtonAddAppId");
                btnDelete.Text = GetSystemMessage("GEN_ButtonDeleteAppId");
                btnAction.Text = GetSystemMessage("GEN_ButtonSaveChanges");
                Grid1.Columns[0].HeaderText = GetSystemMessage("GEN_LabelGridAction");
                Grid1.Columns[1].HeaderText = GetSystemMessage("GEN_LabelU2FAppsAllowableOrigins");
                // Order matters here: SetDataFields fills ddlAppId first, and BuildGrid reads its
                // selected value.
                SetDataFields(_partnerId);
                BuildGrid();
            }
            else
            {
                // Clears the red colour left by a duplicate app ID error on an earlier request.
                tbxNewAppId.ForeColor = System.Drawing.Color.Black;
                // On postback a non-super-admin stays pinned to their own tenant; a super admin's
                // tenant comes from the session.
                _partnerId = !IsSuperAdmin ? m_ospSession.PartnerId : (int)Session["FilterPartnerId"];
            }
        }

        protected void btlClose_Click(object sender, EventArgs e)
        {
            Response.Redirect("clientdetail.aspx", false);
        }

        protected void btnAction_Click(object sender, EventArgs e)
        {
            Connection conn = new Connection();
            // Saving needs a selected app ID. With none, it shows the failure toast and touches no
            // data.
            string appId = ddlAppId.SelectedValue;
            if (appId.IsNullOrEmpty())
            {
                AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientCustomizeU2FUpdateFailed"));
                return;
            }

            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    InterfaceFidoFacetList listU2f = new InterfaceFidoFacetList();
                    List<string> apps = GetControls();
                    // The origins now in the grid are sent as the full new list for this tenant
                    // and app ID.
                    bool ok = listU2f.UpdateAllFidoFacetListApps(conn, _partnerId, appId, apps);
                    if (ok)
                    {
                        // The grid is rebuilt only on success, so after a failure the user's edits
                        // stay on screen.
                        BuildGrid();
                        AddToastSuccessMessage(Page, GetType(), GetSystemMessage("ClientCustomizeU2FUpdateSucceeded"));
                    }
                    else
                    {
                        AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientCustomizeU2FUpdateFailed"));
                    }

                    // An audit record is written whether or not the update worked. Success is
                    // logged as Normal, and failure as Critical with the data layer's last error.
                    WriteModifiedObjectAuditRecord(conn, _partnerId, ok ? AuditResultCode.Success : AuditResultCode.DatabaseError, ok ? AuditSeverity.Normal : AuditSeverity.Critical, AuditObjectType.Partner, AuditObjectAction.Update, "U2F", ok ? string.Empty : listU2f.GetLastError());
                }
                else
                {
                    AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientCustomizeU2FUpdateFailed"));
                }
            }
            catch (Exception)
            {
                // Any exception becomes the same failure toast, and finally still closes the
                // connection.
                AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientCustomizeU2FUpdateFailed"));
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        protected void btnDelete_Click(object sender, EventArgs e)
        {
            Connection conn = new Connection();
            // With no app ID selected, the click does nothing and shows no message.
            string appIdForDelete = ddlAppId.SelectedValue;
            if (appIdForDelete.IsNullOrEmpty())
            {
                return;
            }

            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    InterfaceFidoFacetList listU2f = new InterfaceFidoFacetList();
                    if (listU2f.DeleteFidoFacetListByAppId(conn, _partnerId, appIdForDelete, (short)FidoType.U2F, true))
                    {
                        AddToastSuccessMessage(Page, GetType(), GetSystemMessage("ClientCustomizeU2FDeleteSucceeded"));
                        // Reloads the app ID list, passing the new-app box text as the preferred
                        // selection. BuildGrid then shows whichever app ID ends up selected.
                        PopulateFidoFacetList(conn, ddlAppId, _partnerId, (int)FidoType.U2F, tbxNewAppId.Text);
                        BuildGrid();
                        // Once the last app ID is gone, save and delete are disabled.
                        if (ddlAppId.Items.Count == 0)
                        {
                            SetButtons(false);
                        }
                    }
                    else
                    {
                        AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientCustomizeU2FDeleteFailed"));
                    }
                }
                else
                {
                    AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientCustomizeU2FDeleteFailed"));
                }
            }
            catch (Exception)
            {
                AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientCustomizeU2FDeleteFailed"));
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        protected void btnNew_Click(object sender, EventArgs e)
        {
            Connection conn = new Connection();
            // An empty new app ID returns without any message.
            if (tbxNewAppId.Text.IsNullOrEmpty())
            {
                return;
            }

            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    InterfaceFidoFacetList addU2f = new InterfaceFidoFacetList();
                    // The cleaned value is written back to the box, so the duplicate check, the
                    // insert and any error text all use it.
                    tbxNewAppId.Text = tbxNewAppId.Text.StripInvalidChars();
                    TableFIDOFacetList addToList = new TableFIDOFacetList { FidoType = (short)FidoType.U2F, AppId = tbxNewAppId.Text, PartnerId = _partnerId };
                    bool exists;
                    try
                    {
                        // A match for this tenant, app ID and U2F type stops the add and marks the
                        // box red. If the lookup throws, the exception is swallowed and the insert
                        // is still tried.
                        exists = addToList.SelectByPartnerIdByAppId(conn, _partnerId, tbxNewAppId.Text, (short)FidoType.U2F);
                        if (exists)
                        {
                            tbxNewAppId.ForeColor = System.Drawing.Color.Red;
                            DisplayFormErrorMsg(GetSystemMessage("frmTitleFidoU2F_aspxMsgAppIdAlreadyInUse").Replace("%1", tbxNewAppId.Text), System.Drawing.Color.Red, null);
                            return;
                        }
                    }
                    catch
                    {
                        // ignored
                    }

                    if (addU2f.InsertFidoFacetList(conn, addToList))
                    {
                        // The new app ID is passed so the reloaded list selects it before the box
                        // is cleared; BuildGrid then shows its origins.
                        PopulateFidoFacetList(conn, ddlAppId, _partnerId, (int)FidoType.U2F, tbxNewAppId.Text);
                        tbxNewAppId.Text = string.Empty;
                        SetButtons(true);
                        AddToastSuccessMessage(Page, GetType(), GetSystemMessage("ClientCustomizeU2FAddSucceeded"));
                        BuildGrid();
                    }
                    else
                    {
                        AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientCustomizeU2FAddFailed"));
                    }
                }
                else
                {
                    AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientCustomizeU2FAddFailed"));
                }
            }
            catch (Exception)
            {
                AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientCustomizeU2FAddFailed"));
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        protected void ddlAPpId_SelectedIndexChanged(object sender, EventArgs e)
        {
            BuildGrid();
        }

        protected void ddlClient_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The choice is stored in the session, so later postbacks and Page_Load use this
            // tenant.
            _partnerId = ddlClient.SelectedValue.ToInt32();
            Session["FilterPartnerId"] = _partnerId;

            Connection conn = new Connection();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    // An empty app ID means no preselection.
                    PopulateFidoFacetList(conn, ddlAppId, _partnerId, (int)FidoType.U2F, string.Empty);
                    BuildGrid();
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red, null);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, System.Drawing.Color.Red, null);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        protected void scriptEvent_Command(object sender, CommandEventArgs e)
        {
            // Both Edit and New store the converted argument as FilterBatchId before redirecting.
            int id = e.CommandArgument.ToString().ConvertIdToInt32();
            if (e.CommandName.Equals("Edit", StringComparison.OrdinalIgnoreCase) ||
                e.CommandName.Equals("New", StringComparison.OrdinalIgnoreCase))
            {
                Session["FilterBatchId"] = id;
                Response.Redirect("batchdetail.aspx");
            }
        }

        private void BuildGrid()
        {
            string appId = ddlAppId.SelectedValue;
            Connection conn = new Connection();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    // Super-admin status is checked again, so a non-super-admin's grid always uses
                    // their own tenant.
                    int partnerId = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) ? _partnerId : m_ospSession.PartnerId;
                    var ds = WebUtil.BuildFacetGridEx(conn, partnerId, appId);
                    // Only the first table of the returned DataSet is bound.
                    Grid1.DataSource = ds.Tables[0];
                    Grid1.DataBind();
                }
                else
                {
                    AddToastErrorMessage(Page, GetType(), GetSystemMessage("GetClientCustomizeU2FFailed"));
                }
            }
            catch (Exception)
            {
                AddToastErrorMessage(Page, GetType(), GetSystemMessage("GetClientCustomizeU2FFailed"));
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Collects the non-empty origin cells from column 1. Duplicates are skipped, so later
        /// rows are kept. For example, rows a, b, a, c give [a, b, c].
        /// </summary>
        private List<string> GetControls()
        {
            List<string> apps = new List<string>();
            EO.Web.GridItemCollection items = Grid1.Items;
            for (int i = 0; i < items.Count; i++)
            {
                // Empty origin cells are skipped. A kept value is cleaned with StripInvalidChars
                // before the duplicate test, so cells that differ only in stripped characters
                // count as the same origin.
                if (!items[i].Cells[1].Value.ToString().IsNullOrEmpty())
                {
                    string app = ((string)items[i].Cells[1].Value).StripInvalidChars();
                    if (IsAppAlreadyUser(app, apps))
                    {
                        continue;
                    }
                    apps.Add(app);
                }
            }
            return apps;
        }

        private bool IsAppAlreadyUser(string appcheck, List<string> apps)
        {
            // Exact, case-sensitive string equality.
            return apps.Any(app => app == appcheck);
        }

        private void LoadPartners()
        {
            Connection conn = new Connection();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    SyleLioControlUtility.PopulatePartner(conn, ddlClient, _partnerId, false);
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red, null);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, System.Drawing.Color.Red, null);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Loads the tenant's facet rows of the given type, then binds AppId as both text and value
        /// to a ListBox or, failing that, a DropDownList. Any other control type fails the cast,
        /// and the query runs before the null check. If appId is non-empty and matches an item,
        /// that item is selected; for example, items X, Y, Z with appId Y select index 1. With no
        /// match, the default selection after binding is kept.
        /// </summary>
        public static void PopulateFidoFacetList(Connection conn, Control listControl, int partnerId, short fidoType, string appId)
        {
            var ds = new TableFIDOFacetList().GetDataSetByAppIdByPartnerId(conn, partnerId, fidoType);
            if (listControl == null)
            {
                return;
            }

            var listBox = listControl as ListBox;
            if (listBox != null)
            {
                var list = listBox;
                list.Items.Clear();
                list.DataSource = ds.Tables[0];
                list.DataTextField = "AppId";
                list.DataValueField = "AppId";
                list.DataBind();
                for (int i = 0; i < list.Items.Count; i++)
                {
                    if (!appId.IsNullOrEmpty() && list.Items[i].Value.Equals(appId))
                    {
                        list.SelectedIndex = i;
                        return;
                    }
                }

                return;
            }

            var list1 = (DropDownList)listControl;
            list1.Items.Clear();
            list1.DataSource = ds.Tables[0];
            list1.DataTextField = "AppId";
            list1.DataValueField = "AppId";
            list1.DataBind();
            for (int i = 0; i < list1.Items.Count; i++)
            {
                if (!appId.IsNullOrEmpty() && list1.Items[i].Value.Equals(appId))
                {
                    list1.SelectedIndex = i;
                    return;
                }
            }
        }

        private void SetButtons(bool enabled)
        {
            btnAction.Enabled = enabled;
            btnDelete.Enabled = enabled;
            // This first tooltip is always replaced by one of the branches below.
            btnAction.ToolTip = GetSystemMessage("frmTitleFidoU2F_aspxToolTipAddAppId");
            if (enabled)
            {
                btnAction.ForeColor = System.Drawing.Color.White;
                btnAction.ToolTip = GetSystemMessage("frmTitleFidoU2F_aspxToolTipSaveFacets");
                btnDelete.ForeColor = System.Drawing.Color.White;
                btnDelete.ToolTip = GetSystemMessage("frmTitleFidoU2F_aspxToolTipDeleteAppId");
            }
            else
            {
                btnAction.ForeColor = System.Drawing.Color.Gray;
                btnAction.ToolTip = GetSystemMessage("frmTitleFidoU2F_aspxToolTipAppIdNeeded");
                btnDelete.ForeColor = System.Drawing.Color.Gray;
                btnDelete.ToolTip = GetSystemMessage("frmTitleFidoU2F_aspxToolTipAppIdNeeded");
            }
        }

        private void SetDataFields(int partnerId)
        {
            Connection conn = new Connection();
            if (partnerId == -1)
            {
                // -1 means neither the session nor the user supplied a tenant. It is audited as a
                // role violation and redirected before any database work.
                WriteRoleViolationAudit(GetType().Name, "invalid request");
                Response.Redirect("home.aspx", false);
                return;
            }
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    // Super admins see the tenant name in the header through %1; for others, %1 is
                    // removed.
                    lblPageHeader.Text = !SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) ? GetSystemMessage("GEN_LabelFidoU2F").Replace("%1", string.Empty) : GetSystemMessage("GEN_LabelFidoU2F").Replace("%1", WebUtil.GetPartnerName(conn, _partnerId));
                    PopulateFidoFacetList(conn, ddlAppId, partnerId, (int)FidoType.U2F, string.Empty);
                    // Save and delete are enabled only when the tenant has at least one app ID.
                    SetButtons(ddlAppId.Items.Count != 0);
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red, null);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, System.Drawing.Color.Red, null);
            }
            finally
            {
                conn.CloseConnection();
            }
        }
    }
}
