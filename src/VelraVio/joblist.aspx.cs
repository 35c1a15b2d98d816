/*
 * Sets up the job list page: it checks the admin role list, sets the title and job tab, and keeps
 * a partner filter in _partnerId. For non-super users the filter is the session partner on first
 * load; otherwise it is read from the FilterPartnerId session value. On first load, super admins
 * get the partner drop-down with that partner preselected. Changing the drop-down writes the new
 * partner to session, so later requests start from it.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using SyleLioClassLib.Database;
using SyleLioClassLib;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Extensions;

namespace VelraVio
{
    public partial class JobList : spCommonPage
    {
        // class variables

        private int _partnerId = -1;

        // internal use

        protected void Page_Load(object sender, EventArgs e)
        {
            CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());

            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleJobs_aspx");
            SetCurrentTab(NavigationTabs.m_JobTab);

            // Recomputed on every request, unlike the first-load-only work below.
            IsSuperAdmin = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser);

            if (!IsPostBack)
            {
                lblPageHeader.Text = GetSystemMessage("GEN_LabelJobs");

                // Non-super users are fixed to their own partner, and super admins get the filter
                // remembered in session, if there is one.
                if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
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
                    LoadPartners();
                }
            }
            else if (Session["FilterPartnerId"] != null)
            {
                // On a postback the filter comes only from session, and _partnerId stays -1 if
                // none is stored. Page_Load runs before the change event, so at this point the
                // value is still the previous selection.
                _partnerId = (int)Session["FilterPartnerId"];
            }
        }

        protected void ddlClient_SelectedIndexChanged(Object sender, EventArgs e)
        {
            // Stored in session rather than view state, so the filter survives leaving and
            // returning to the page.
            _partnerId = ddlClient.SelectedValue.ToInt32();
            Session["FilterPartnerId"] = _partnerId;
        }

        private void LoadPartners()
        {
            Connection conn = new Connection();

            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    // Passing _partnerId preselects the remembered filter in the drop-down.
                    SyleLioControlUtility.PopulatePartner(conn, ddlClient, _partnerId, false);
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red, null);
                }
            }
            catch (Exception exc)
            {
                DisplayFormErrorMsg(exc.Message, System.Drawing.Color.Red, null);
            }
            finally
            {
                conn.CloseConnection();
            }
        }
    } // class
} // namespace
