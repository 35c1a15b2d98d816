/*
 * Lets an administrator add, edit or copy one SSO apps policy of a partner: its name, enforcement
 * type, IP allow-list prefix, an access type and time window for each weekday, and the apps and
 * roles tied to it through two checkbox grids. Page_Load fixes the partner and the policy id,
 * keeps the id in ViewState across postbacks, binds both grids and then fills the form through
 * SetDataFields and SetControls. On save, btnAction_Click reads the form back through GetControls,
 * which validates the input and builds audit text. It then writes the policy row, the app list and
 * the role list in that order, and records an audit entry. Each database step opens its own
 * Connection and closes it in a finally block, and a non-super-admin is sent home when a loaded
 * policy belongs to another partner.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.SqlTypes;

using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Constants;

namespace VelraVio
{
   public partial class ClientSsoPolicydDetail : spCommonPage
	{
        /// <summary>
        /// True once the policy has a database id. The -1 start value, and the -1 written to
        /// ViewState for a copy, make a save insert a new policy instead of updating one.
        /// </summary>
        public bool IsUpdate => _id > 0;

        /// <summary>
        /// Access type that turns on a day's time window. The day handlers compare its string form,
        /// "2", with the dropdown's selected value, and CreateTimeField validates times only for
        /// this type.
        /// </summary>
        private const short TimeRestrictedAccessType = 2;
        /// <summary>
        /// Fallback that GetAccessType returns when the dropdown value fails to convert.
        /// </summary>
        private const short AnyTimeAccessType = 1;

        /// <summary>
        /// Policy id for this request, or -1 for a new policy. On each postback it is restored from
        /// ViewState, which is the only way it survives between requests.
        /// </summary>
        private int _id = -1;
        /// <summary>
        /// Partner that scopes the grids, name checks, saves and ownership checks. It stays -1 for
        /// a super-admin who has no partner filter in session.
        /// </summary>
        private int _partnerId = -1;
        /// <summary>
        /// Set only on a first load that has no Id query string and finds the session copy flag. It
        /// is not kept in ViewState, so it is false on every postback.
        /// </summary>
        private bool _copy = false;

        /// <summary>
        /// Resolves the partner and the policy id. On first load it also localizes the captions,
        /// binds the grids and fills the form. On a postback it only restores the id and leaves the
        /// posted values for the click handlers.
        /// </summary>
        protected void Page_Load(object sender, System.EventArgs e)
       {
            // Checked against the admin role list before any partner or policy data is read.
            CheckSession(this.GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());
            
            // A super-admin may work on any partner, so the partner comes from the session filter;
            // every other user is pinned to the session partner.
            if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
            {
                _partnerId = m_ospSession.PartnerId;     // PartnerId under which all Policies come
            }
            else if (Session["FilterPartnerId"] != null)
            {
                _partnerId = (int)Session["FilterPartnerId"];
            }


            if (!IsPostBack)
            {
                // An Id in the query string takes priority over the session filter. When it is
                // present, the session copy flag is neither read nor cleared.
                if (Request.QueryString["Id"] != null)
                {
                    _id = Request.QueryString["Id"].ToInt32();
                }
                else
                {
                    if (Session["FilterPartnerPolicyId"] != null)
                    {
                        try
                        {
                            // A session value that is not a boxed int is swallowed by the empty
                            // catch. _id then stays -1 and the page opens in add mode.
                            _id = (int)Session["FilterPartnerPolicyId"];
                        }
                        catch { }
                    }

                    if (Session["FilterPartnerCopy"] != null)
                    {
                        // Cleared right after it is read, so a copy request applies to one page
                        // load only. A later load that takes the same session policy id opens that
                        // policy for editing.
                        _copy = true;
                        Session["FilterPartnerCopy"] = null;
                    }
                }

                // Stored before SetDataFields runs. For a copy, SetDataFields overwrites this
                // entry with -1, while _id itself keeps the source id for the rest of this
                // request.
                this.ViewState["PartnerPolicyId"] = _id;

                hplNew.Text = GetSystemMessage("GEN_LabelNew");

                // Captions are looked up by key and set only on first load; a label's Text is
                // carried in view state after that.
                lblDay.Text = GetSystemMessage("frmTitleClientSSOPolicyDetailAdd_aspxLabelDay");
                lblAccessType.Text = GetSystemMessage("frmTitleClientSSOPolicyDetailAdd_aspxLabelAccessType");
                lblStartTime.Text = GetSystemMessage("frmTitleClientSSOPolicyDetailAdd_aspxLabelStartTime");
                lblEndTime.Text = GetSystemMessage("frmTitleClientSSOPolicyDetailAdd_aspxLabelEndTime");
               
                lblPolicy_Name.Text = GetSystemMessage("frmTitleClientSSOPolicyDetailAdd_aspxLabelPolicyName");
               
                lblMonday_Start_Time.Text = GetSystemMessage("frmTitleClientSSOPolicyDetailAdd_aspxLabelMondayStartTime");
                lblTuesday_Start_Time.Text = GetSystemMessage("frmTitleClientSSOPolicyDetailAdd_aspxLabelTuedayStartTime");
                lblWednesday_Start_Time.Text = GetSystemMessage("frmTitleClientSSOPolicyDetailAdd_aspxLabelWednesdayStartTime");
                lblThursday_Start_Time.Text = GetSystemMessage("frmTitleClientSSOPolicyDetailAdd_aspxLabelThursdayStartTime");
                lblFriday_Start_Time.Text = GetSystemMessage("frmTitleClientSSOPolicyDetailAdd_aspxLabelFridayStartTime");
                lblSaturday_Start_Time.Text = GetSystemMessage("frmTitleClientSSOPolicyDetailAdd_aspxLabelSaturdayStartTime");
                lblSunday_Start_Time.Text = GetSystemMessage("frmTitleClientSSOPolicyDetailAdd_aspxLabelSundayStartTime");

                lblSSO_Policy_Enforment.Text = GetSystemMessage("frmTitleClientSSOPolicyDetailAdd_aspxLabelAppPolicyEnforment");

                lblpdivAccessRestrictions.Text = GetSystemMessage("frmTitleClientSSOPolicyDetailAdd_aspxdivAccessRestrictions");
                // Checking this box makes GetControls require and store an IP prefix; leaving it
                // unchecked stores null.
                chkNoAddress.Text = GetSystemMessage("frmTitleClientSSOPolicyDetailAdd_aspxLabelRestrictIP");

                lblpagedividerIPRestrictictions.Text = GetSystemMessage("frmTitleClientSSOPolicyDetailAdd_aspxdivIPRestrictions");
                lblpdivPolicySettings.Text = GetSystemMessage("frmTitleClientSSOPolicyDetailAdd_aspxdivPolicySettings");
                lblpdivAppRestrictions.Text = GetSystemMessage("frmTitleClientSSOPolicyDetailAdd_aspxdivAppsUserRestrictions");


                // btnClose/btlClose and, in SetPageTitle, btnAction/btlSave are pairs that always
                // receive the same caption.
                btnClose.Text = GetSystemMessage("GEN_ButtonClose");
                btlClose.Text = GetSystemMessage("GEN_ButtonClose");

                GridApps.Columns[1].HeaderText = GetSystemMessage("frmTitleClientSSOPolicyDetailAdd_aspxLablePolicyApps");
                // The header cell is raw HTML: a checkbox whose click calls the client function
                // check_all_apps.
                GridApps.Columns[0].HeaderText = "<input type=\"checkbox\" id=\"header_checkbox\" onclick=\"check_all_apps();\" />";

                // Both grids are bound before SetDataFields runs, with the id from the query
                // string or session. On a copy they are therefore bound with the source policy's
                // id.
                BuildPartnerSsoAppGrid();

                Grid1.Columns[1].HeaderText = GetSystemMessage("frmTitleClientSSOPolicyDetailAdd_aspxLablePolicyRoles");
                // The same raw-HTML header checkbox for the roles grid, calling check_all instead.
                Grid1.Columns[0].HeaderText = "<input type=\"checkbox\" onclick=\"check_all();\" />";

                BuildPartnerRoleGrid();

                // Fills the form from the stored policy, or with defaults when _id is -1.
                SetDataFields();
            }
            else
            {
                // Clears the red marks that a failed validation set on the previous round trip,
                // since ForeColor persists in view state.
                lblPolicy_Name.ForeColor = Color.Black;
                tbxServerIPAddress.ForeColor = Color.Black;

                // Postbacks take the id only from ViewState. After an insert or a copy, the value
                // written there decides whether the next save updates or inserts.
                _id = (int)this.ViewState["PartnerPolicyId"];
            }

            // The tab follows IsUpdate as it stands at this point; on a copy's first load, _id
            // still holds the source id.
            SetCurrentTab(NavigationTabs.m_SSOTab, !IsUpdate ? NavigationTabs.m_SSOTabNewPolicy : NavigationTabs.m_SSOTabUpdatePolicy, null);

            // Runs on every request to refresh the button captions and, in add mode, the title and
            // header.
            SetPageTitle();
		}

        // Click eventhandler
        protected void btnAction_Click(object sender, System.EventArgs e)
        {
            // Saves the form. An update first reloads and ownership-checks the stored policy; an
            // insert starts from a blank row already bound to _partnerId. In both paths the apps
            // are written only after the policy row, and the roles only after the apps succeed.
            var conn = new Connection();
            var interfacePolicy = new InterfacePartnerSsoAppsPolicies();
            var partnerSsoAppsPolicies = new TablePartnerSSOAppsPolicies { PartnerId = _partnerId };

            try
            {
                // The same open conn goes to GetControls and to every write below. The finally
                // block closes it even when a branch returns early.
                if (conn.Connect())
                {
                    conn.OpenConnection();

                    if (IsUpdate)
                    {
                        // Reloaded from the database, so the ownership check and the
                        // unchanged-name test in GetControls work on stored values rather than
                        // posted ones.
                        partnerSsoAppsPolicies = interfacePolicy.GetPartnerSsoAppsPolicies(conn, _id);

                        if (partnerSsoAppsPolicies == null)
                        {
                            DisplayFormErrorMsg(interfacePolicy.GetLastError(), Color.Red, null);
                        }
                        else if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) && partnerSsoAppsPolicies.PartnerId != _partnerId)
                        {
                            // Redirect with false does not end the response, so this return is
                            // what stops the save. The finally block still closes the connection.
                            WriteRoleViolationAudit(GetType().Name, "invalid request");
                            Response.Redirect("home.aspx", false);
                            return;
                        }
                        else
                        {
                            // Header and title use the stored name, read before GetControls
                            // overwrites AppPolicyName with the posted text.
                            lblPageHeader.Text = GetSystemMessage("frmTitleClientSSOPolicyDetailUpdate_aspx").Replace("%1", partnerSsoAppsPolicies.AppPolicyName);
                            this.Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleClientSSOPolicyDetailUpdate_aspx").Replace("%1", partnerSsoAppsPolicies.AppPolicyName);

                            // On a validation failure GetControls has already shown its messages.
                            // Returning here also skips the SetPageTitle call at the end of the
                            // method.
                            if (!GetControls(conn, partnerSsoAppsPolicies, out string newSettings)) return;

                            // Only the policy row comes from GetControls; the apps and roles are
                            // read from the grids' checked rows.
                            if (interfacePolicy.UpdatePartnerSsoAppsPolicies(conn, partnerSsoAppsPolicies))
                            {
                                // If the app list fails, UpdateApps shows the error itself, and no
                                // toast or audit record is written.
                                bool result = UpdateApps(conn);

                                if (result)
                                {
                                    result = UpdateRoles(conn);
                                    if (result)
                                    {
                                        AddToastSuccessMessage(Page, GetType(), GetSystemMessage("PolicyUpdateSucceeded"));
                                    }
                                    else
                                    {
                                        AddToastErrorMessage(Page, GetType(), GetSystemMessage("PolicyUpdateFailed"));
                                    }
                                    
                                    // The audit result follows the role update. On success it
                                    // records the newSettings text from GetControls; on failure it
                                    // records the policy interface's last error.
                                    WriteModifiedObjectAuditRecord(conn,
                                                                                _partnerId,
                                                                                result ? AuditResultCode.Success : AuditResultCode.DatabaseError,
                                                                                result ? AuditSeverity.Info : AuditSeverity.Error,
                                                                                AuditObjectType.SsoPolicy,
                                                                                AuditObjectAction.Update,
                                                                                partnerSsoAppsPolicies.AppPolicyName,
                                                                                result ? newSettings : interfacePolicy.GetLastError());
                                }
                            }
                            else
                            {
                                DisplayFormErrorMsg(interfacePolicy.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                            }
                        }
                    }
                    else
                    {
                        // The blank row already carries PartnerId from its construction;
                        // GetControls fills in the rest.
                        if (!GetControls(conn, partnerSsoAppsPolicies, out string newSettings)) return;

                        bool result = interfacePolicy.InsertPartnerSsoAppsPolicies(conn, partnerSsoAppsPolicies);

                        if (result)
                        {
                            // The Id is taken from the row object after the insert. It must be in
                            // _id before UpdateApps and UpdateRoles run, because both send it with
                            // their lists. Writing it to ViewState makes the next postback an
                            // update.
                            _id = partnerSsoAppsPolicies.Id;
                            this.ViewState["PartnerPolicyId"] = _id;

                            // Unlike the update path, a failed app list here still falls through
                            // to reloading the form below.
                            if (UpdateApps(conn))
                            {
                                result = UpdateRoles(conn);
                                if (result)
                                {
                                    AddToastSuccessMessage(Page, GetType(), GetSystemMessage("PolicyAddSucceeded"));
                                }
                                else
                                {
                                    AddToastErrorMessage(Page, GetType(), GetSystemMessage("PolicyAddFailed"));
                                }

                                WriteModifiedObjectAuditRecord(conn,
                                                                            _partnerId,
                                                                            result ? AuditResultCode.Success : AuditResultCode.DatabaseError,
                                                                            result ? AuditSeverity.Info : AuditSeverity.Error,
                                                                            AuditObjectType.SsoPolicy,
                                                                            AuditObjectAction.Add,
                                                                            partnerSsoAppsPolicies.AppPolicyName,
                                                                            result ? newSettings : interfacePolicy.GetLastError());
                            }

                            // Reloads the saved policy into the form through the update branch of
                            // SetDataFields, now that _id is positive.
                            SetDataFields();
                            SetPageTitle();
                        }
                        else
                        {
                            DisplayFormErrorMsg(interfacePolicy.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                        }
                    }
                }
                else
                {
                    // Connect failed, so its own last error is shown and nothing is written.
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                }
            }
            catch (Exception ex)
            {
                // Any exception above is shown as its message; steps already completed stay as
                // they are.
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal);
            }
            finally
            {
                conn.CloseConnection();
            }

            // Reached after success and after any error that does not return early, so the
            // captions match the mode that _id now gives.
            SetPageTitle();
        }

        /// <summary>
        /// Returns true when the partner already has a policy with this name, using the caller's
        /// open connection. GetControls calls it only when the name would be new for the policy.
        /// </summary>
        protected bool CheckSsoPolicyName(Connection conn,int partnerId, string policyName)
        {
            var interfacePolicy = new InterfacePartnerSsoAppsPolicies();

            return interfacePolicy.GetPartnerSsoAppPoliciesByPartnerIdByPolicyName(conn, partnerId, policyName) != null;
        }

		protected void btnAction_Close(object sender, System.EventArgs e)
		{
			// Redirect with false, so the rest of the page life cycle still runs.
			Response.Redirect("clientssopolicies.aspx", false);
		}

		/// <summary>
		/// Enables Friday's six time dropdowns only for the time-restricted access type; the other
		/// day handlers do the same for their own day. CreateTimeField ignores the time lists for
		/// any other type, so disabling them only changes what the user can edit.
		/// </summary>
		protected void ddlFriday_Access_Type_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			string strValue = ddlFriday_Access_Type.SelectedValue;
			// Compared as strings: a selected value of "2" enables the lists and "1" disables
			// them.
			bool enabledFlag = strValue.Equals(TimeRestrictedAccessType.ToString());

			ddlFriday_Start_Time_HH.Enabled = enabledFlag;
			ddlFriday_Start_Time_MM.Enabled = enabledFlag;
			ddlFriday_Start_Time_AMPM.Enabled = enabledFlag;
			ddlFriday_End_Time_HH.Enabled = enabledFlag;
			ddlFriday_End_Time_MM.Enabled = enabledFlag;
			ddlFriday_End_Time_AMPM.Enabled = enabledFlag;
		}

		/// <summary>
		/// Monday version of the Friday handler above.
		/// </summary>
		protected void ddlMonday_Access_Type_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			string strValue = ddlMonday_Access_Type.SelectedValue;
			bool enabledFlag = strValue.Equals(TimeRestrictedAccessType.ToString());

			ddlMonday_Start_Time_HH.Enabled = enabledFlag;
			ddlMonday_Start_Time_MM.Enabled = enabledFlag;
			ddlMonday_Start_Time_AMPM.Enabled = enabledFlag;
			ddlMonday_End_Time_HH.Enabled = enabledFlag;
			ddlMonday_End_Time_MM.Enabled = enabledFlag;
			ddlMonday_End_Time_AMPM.Enabled = enabledFlag;
		}

		protected void ddlThursday_Access_Type_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			string strValue = ddlThursday_Access_Type.SelectedValue;
			bool enabledFlag = strValue.Equals(TimeRestrictedAccessType.ToString());

			ddlThursday_Start_Time_HH.Enabled = enabledFlag;
			ddlThursday_Start_Time_MM.Enabled = enabledFlag;
			ddlThursday_Start_Time_AMPM.Enabled = enabledFlag;
			ddlThursday_End_Time_HH.Enabled = enabledFlag;
			ddlThursday_End_Time_MM.Enabled = enabledFlag;
			ddlThursday_End_Time_AMPM.Enabled = enabledFlag;
		}

		protected void ddlTuesday_Access_Type_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			string strValue = ddlTuesday_Access_Type.SelectedValue;
			bool enabledFlag = strValue.Equals(TimeRestrictedAccessType.ToString());

			ddlTuesday_Start_Time_HH.Enabled = enabledFlag;
			ddlTuesday_Start_Time_MM.Enabled = enabledFlag;
			ddlTuesday_Start_Time_AMPM.Enabled = enabledFlag;
			ddlTuesday_End_Time_HH.Enabled = enabledFlag;
			ddlTuesday_End_Time_MM.Enabled = enabledFlag;
			ddlTuesday_End_Time_AMPM.Enabled = enabledFlag;
		}

		protected void ddlSaturday_Access_Type_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			string strValue = ddlSaturday_Access_Type.SelectedValue;
			bool enabledFlag = strValue.Equals(TimeRestrictedAccessType.ToString());

			ddlSaturday_Start_Time_HH.Enabled = enabledFlag;
			ddlSaturday_Start_Time_MM.Enabled = enabledFlag;
			ddlSaturday_Start_Time_AMPM.Enabled = enabledFlag;
			ddlSaturday_End_Time_HH.Enabled = enabledFlag;
			ddlSaturday_End_Time_MM.Enabled = enabledFlag;
			ddlSaturday_End_Time_AMPM.Enabled = enabledFlag;
		}

		protected void ddlSunday_Access_Type_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			string strValue = ddlSunday_Access_Type.SelectedValue;
			bool enabledFlag = strValue.Equals(TimeRestrictedAccessType.ToString());

			ddlSunday_Start_Time_HH.Enabled = enabledFlag;
			ddlSunday_Start_Time_MM.Enabled = enabledFlag;
			ddlSunday_Start_Time_AMPM.Enabled = enabledFlag;
			ddlSunday_End_Time_HH.Enabled = enabledFlag;
			ddlSunday_End_Time_MM.Enabled = enabledFlag;
			ddlSunday_End_Time_AMPM.Enabled = enabledFlag;
		}

		protected void ddlWednesday_Access_Type_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			string strValue = ddlWednesday_Access_Type.SelectedValue;
			bool enabledFlag = strValue.Equals(TimeRestrictedAccessType.ToString());

			ddlWednesday_Start_Time_HH.Enabled = enabledFlag;
			ddlWednesday_Start_Time_MM.Enabled = enabledFlag;
			ddlWednesday_Start_Time_AMPM.Enabled = enabledFlag;
			ddlWednesday_End_Time_HH.Enabled = enabledFlag;
			ddlWednesday_End_Time_MM.Enabled = enabledFlag;
			ddlWednesday_End_Time_AMPM.Enabled = enabledFlag;
		}

        /// <summary>
        /// Binds the roles grid to the first table that WebUtil builds for this partner and policy
        /// id, using its own connection. A connection or build failure shows a message and leaves
        /// the grid unbound.
        /// </summary>
        private void BuildPartnerRoleGrid()
        {
            var conn = new Connection();

            try
            {
                if (conn.Connect())
                {
                    conn.OpenConnection();

                    DataSet roleDataSet = WebUtil.BuildClientSsoPolicyRolesGridEx(conn, _partnerId, _id);

                    Grid1.DataSource = roleDataSet.Tables[0];
                    Grid1.DataBind();
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Binds the apps grid the same way as the roles grid, from the first table WebUtil builds
        /// for this partner and policy id.
        /// </summary>
        private void BuildPartnerSsoAppGrid()
        {
            var conn = new Connection();

            try
            {
                if (conn.Connect())
                {
                    conn.OpenConnection();

                    var ds = WebUtil.BuildClientSsoPolicyAppsGridEx(conn, _partnerId, _id);

                    GridApps.DataSource = ds.Tables[0];
                    GridApps.DataBind();
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

		/// <summary>
		/// Validates one day's time window and returns it as 24-hour "H:M" strings, start first.
		/// When the type is not time-restricted, or when the window is rejected, it returns the
		/// default pair instead; errorFlag tells the caller which case applied.
		/// </summary>
		private static string[] CreateTimeField(short accessType,
			DropDownList hhControl, DropDownList mmControl, DropDownList ampmControl,
			DropDownList hhControlEnd, DropDownList mmControlEnd, DropDownList ampmControlEnd,
			out bool errorFlag)
		{
			// Default pair, which is also what gets saved for any day that is not time-restricted.
			string[] timeRange = { "09:00", "17:00" };

			errorFlag = false;
			// All six controls start green and only the controls behind a failure turn red below,
			// so each call repaints its day from scratch.
			hhControl.ForeColor = Color.Green;
			mmControl.ForeColor = Color.Green;
			ampmControl.ForeColor = Color.Green;
			hhControlEnd.ForeColor = Color.Green;
			mmControlEnd.ForeColor = Color.Green;
			ampmControlEnd.ForeColor = Color.Green;

			// Any other type returns with errorFlag false, so only time-restricted days can fail
			// validation.
			if (accessType != TimeRestrictedAccessType)
			{
				return timeRange;
			}

			short startHH = 0, startMM = 0;
			short endHH = 0, endMM = 0;
			bool startAM = false, endAM = false;

			// If a conversion throws, that field and every field read after it in this block keep
			// their zero or false start values, and the empty catch hides the error.
			try
			{
				startHH = hhControl.SelectedValue.ToInt16();
				startMM = mmControl.SelectedValue.ToInt16();
				// The flag is set only by the value "1"; a set flag adds 12 hours further down.
				startAM = ampmControl.SelectedValue.Equals("1");
				endHH = hhControlEnd.SelectedValue.ToInt16();
				endMM = mmControlEnd.SelectedValue.ToInt16();
				endAM = ampmControlEnd.SelectedValue.Equals("1");
			}
			catch { }

			// Hour 12 becomes 0 so that it comes first in its half and the shift below gives 12 and
			// not 24. For example 12 with "1" gives 0, then 12; 3 with "1" gives 15; 12 without the
			// flag gives 0 (midnight).
			if (startHH == 12)
			{
				startHH = 0;
			}

			if (endHH == 12)
			{
				endHH = 0;
			}

			// When start and end are in the same half, hours are compared first and then minutes.
			// For example, start 12:30 flagged and end 1:00 flagged become hours 0 and 1, so the
			// window passes.
			if ((endAM && startAM) || (!endAM && !startAM))
			{
				if (startHH > endHH)
				{
					// A start hour after the end hour in the same half, for example 4 then 2,
					// turns only the hour lists red.
					errorFlag = true;
					hhControl.ForeColor = Color.Red; hhControlEnd.ForeColor = Color.Red;
					return timeRange;
				}

				if (startHH == endHH)
				{
					// Equal hours need a strictly later end minute, so a window that starts and
					// ends on the same minute is rejected.
					if (startMM >= endMM)
					{
						errorFlag = true;
						mmControl.ForeColor = Color.Red; mmControlEnd.ForeColor = Color.Red;
						return timeRange;
					}
				}
			}
			else
			{
				// Different halves fail only when the start has the flag and the end does not, for
				// example start 1 flagged and end 11 unflagged. The reverse, 11 unflagged to 1
				// flagged, passes.
				if (!endAM && startAM)
				{
					errorFlag = true;
					ampmControl.ForeColor = Color.Red; ampmControlEnd.ForeColor = Color.Red;
					return timeRange;
				}
			}

			// The shift to 24-hour form happens only after validation, so that 3 flagged is
			// compared as 3 above and stored as 15.
			if (startAM)
			{
				startHH += 12;
			}

			if (endAM)
			{
				endHH += 12;
			}

			// No zero padding is applied: hour 9 and minute 5 give "9:5", so saved text can differ
			// in form from the "09:00" default.
			timeRange[0] = string.Format("{0}:{1}", startHH, startMM);
			timeRange[1] = string.Format("{0}:{1}", endHH, endMM);

			return timeRange;
		}

		/// <summary>
		/// Reads a day's access type and falls back to AnyTimeAccessType, which is 1, if the
		/// selected value fails to convert.
		/// </summary>
		private short GetAccessType(DropDownList control)
		{
			short accessType = AnyTimeAccessType;

			try
			{
				accessType = control.SelectedValue.ToInt16();
			}
			catch { }

			return accessType;
		}

		/// <summary>
		/// Validates the posted form, copies it into the given row and builds the audit change
		/// text. Every check runs even after an earlier one fails, so all bad fields are marked and
		/// reported. The row is filled either way, but any failure makes it return false and leaves
		/// newSettings empty.
		/// </summary>
		private bool GetControls(Connection conn, 
            TablePartnerSSOAppsPolicies partnerSsoAppsPolicies,
            out string newSettings)
        {
            var retVal = new System.Text.StringBuilder();
            // Stays empty until the very end, so a caller receives audit text only when validation
            // passed.
            newSettings = retVal.ToString();

            bool errorFlag = false;

			// An empty name skips the format and duplicate checks below.
			if (tbxPolicy_NameData.Text.IsNullOrEmpty())
			{
				lblPolicy_Name.ForeColor = Color.Red;
				DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSSOPolicyDetailUpdate_aspxMsgNoPolicyName"), Color.Red, phErrorMsgBoxLocal);
				errorFlag = true;
			}
			else
			{
				// A name may not start with a digit, or with a minus sign followed by a digit. For
				// example, "7days" and "-1x" are refused, while "-a" and "a7" pass.
				if (Char.IsDigit(tbxPolicy_NameData.Text[0]) || 
					(tbxPolicy_NameData.Text.Length >= 2 && tbxPolicy_NameData.Text[0] == '-' && Char.IsDigit(tbxPolicy_NameData.Text[1])))
				{
					lblPolicy_Name.ForeColor = Color.Red;
					DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSSOPolicyDetailUpdate_aspxMsgNoPolicyNameInvalid"), Color.Red, phErrorMsgBoxLocal);
					errorFlag = true;
				}

				// On insert, every name is checked for a duplicate within the partner. On update,
				// only a name that differs from the stored one is checked, compared
				// case-sensitively, so saving without a rename does not collide with itself. This
				// check must run before the row's name is overwritten just below.
				if ((!IsUpdate || 
					IsUpdate && !tbxPolicy_NameData.Text.Equals(partnerSsoAppsPolicies.AppPolicyName)) && CheckSsoPolicyName(conn, _partnerId, tbxPolicy_NameData.Text))
				{
					lblPolicy_Name.ForeColor = Color.Red;
					DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSSOPolicyDetailUpdate_aspxMsgPolicyNameAlreadyInUse"), Color.Red, phErrorMsgBoxLocal);
					errorFlag = true;
				}
			}

			partnerSsoAppsPolicies.AppPolicyName = tbxPolicy_NameData.Text;
            // Each audit item pairs a label caption with the posted value. Only the name,
            // enforcement type and IP prefix are added, so day settings never appear in the audit
            // text.
            retVal.Append(FormatAuditModificationChangeItem(lblPolicy_Name.Text, tbxPolicy_NameData.Text, true));

            // The row stores the selected value, while the audit text records the selected item's
            // display text.
            partnerSsoAppsPolicies.PartnerUserIdentityType = ddlSSO_Policy_Enforment.SelectedValue.ToInt16();
            retVal.Append(FormatAuditModificationChangeItem(lblSSO_Policy_Enforment.Text, ddlSSO_Policy_Enforment.SelectedItem.Text, true));

			// An unchecked box clears the allow-list to null. When checked, an empty box (or one
			// still holding the prompt) is an error, and the text box is then filled with a prompt
			// message, which is also what gets assigned below.
			if (!chkNoAddress.Checked)
			{
				partnerSsoAppsPolicies.IPWhiteListPrefix = null;
			}
			else
            {
				if (tbxServerIPAddress.Text.IsNullOrEmpty() || tbxServerIPAddress.Text == GetSystemMessage("frmTitleClientSSOPolicyDetailUpdate_aspxMsgEnterIPValue"))
				{
					DisplayFormErrorMsg(
                        GetSystemMessage("frmTitleClientSSOPolicyDetailUpdate_aspxMsgNoIPRange"), Color.Red, phErrorMsgBoxLocal);
						
					tbxServerIPAddress.ForeColor = Color.Red;
					// This prompt is written into the input itself. If the form is posted again
					// unchanged, the prompt text is refused as an empty box is.
					tbxServerIPAddress.Text = GetSystemMessage("frmTitleClientSSOPolicyDetailUpdate_aspxMsgEnterIPValue");
					errorFlag = true;
				}

				partnerSsoAppsPolicies.IPWhiteListPrefix = tbxServerIPAddress.Text;
			}

            // IPWhiteListPrefix is null here when the box is unchecked, and that null is what the
            // audit item receives.
            retVal.Append(FormatAuditModificationChangeItem(lblpagedividerIPRestrictictions.Text, partnerSsoAppsPolicies.IPWhiteListPrefix, true));

            // Guards the shared range message so it is shown once, for the first bad day. Every
            // later day is still validated and marked red.
            bool invalidDateRange = false;

			partnerSsoAppsPolicies.MondayAccessType = GetAccessType(ddlMonday_Access_Type);
			// .Value reads back the access type just assigned from GetAccessType, so it always
			// holds a value here.
			string[] retTime = CreateTimeField(partnerSsoAppsPolicies.MondayAccessType.Value,
												ddlMonday_Start_Time_HH, ddlMonday_Start_Time_MM, ddlMonday_Start_Time_AMPM,
				ddlMonday_End_Time_HH, ddlMonday_End_Time_MM, ddlMonday_End_Time_AMPM,
				out bool result);

            // result is CreateTimeField's errorFlag, which is true when the window is invalid.
            if (result && !invalidDateRange)
			{
				invalidDateRange = true;
				DisplayFormErrorMsg((GetSystemMessage("frmTitleClientSSOPolicyDetailUpdate_aspxMsgInvalidDateRange")), Color.Red, phErrorMsgBoxLocal);
			}

			// The returned pair is stored even for a rejected window, as the default times, but
			// the false return stops the save.
			partnerSsoAppsPolicies.MondayStartTime = retTime[0];
			partnerSsoAppsPolicies.MondayEndTime = retTime[1];

            // Tuesday through Sunday repeat Monday's steps with their own controls, reusing
            // retTime and result each time.
            partnerSsoAppsPolicies.TuesdayAccessType = GetAccessType(ddlTuesday_Access_Type);
			retTime = CreateTimeField(partnerSsoAppsPolicies.TuesdayAccessType.Value,
				ddlTuesday_Start_Time_HH, ddlTuesday_Start_Time_MM, ddlTuesday_Start_Time_AMPM,
				ddlTuesday_End_Time_HH, ddlTuesday_End_Time_MM, ddlTuesday_End_Time_AMPM,
				out result);

			if (result && !invalidDateRange)
			{
				invalidDateRange = true;
				DisplayFormErrorMsg((GetSystemMessage("frmTitleClientSSOPolicyDetailUpdate_aspxMsgInvalidDateRange")), Color.Red, phErrorMsgBoxLocal);
			}

			partnerSsoAppsPolicies.TuesdayStartTime = retTime[0];
			partnerSsoAppsPolicies.TuesdayEndTime = retTime[1];

            partnerSsoAppsPolicies.WednesdayAccessType = GetAccessType(ddlWednesday_Access_Type);
			retTime = CreateTimeField(partnerSsoAppsPolicies.WednesdayAccessType.Value,
				ddlWednesday_Start_Time_HH, ddlWednesday_Start_Time_MM, ddlWednesday_Start_Time_AMPM,
				ddlWednesday_End_Time_HH, ddlWednesday_End_Time_MM, ddlWednesday_End_Time_AMPM,
				out result);

			if (result && !invalidDateRange)
			{
				invalidDateRange = true;
				DisplayFormErrorMsg((GetSystemMessage("frmTitleClientSSOPolicyDetailUpdate_aspxMsgInvalidDateRange")), Color.Red, phErrorMsgBoxLocal);
			}

			partnerSsoAppsPolicies.WednesdayStartTime = retTime[0];
			partnerSsoAppsPolicies.WednesdayEndTime = retTime[1];

            partnerSsoAppsPolicies.ThursdayAccessType = GetAccessType(ddlThursday_Access_Type);
			retTime = CreateTimeField(partnerSsoAppsPolicies.ThursdayAccessType.Value,
                ddlThursday_Start_Time_HH, ddlThursday_Start_Time_MM, ddlThursday_Start_Time_AMPM,
				ddlThursday_End_Time_HH, ddlThursday_End_Time_MM, ddlThursday_End_Time_AMPM,
				out result);

			if (result && !invalidDateRange)
			{
				invalidDateRange = true;
				DisplayFormErrorMsg((GetSystemMessage("frmTitleClientSSOPolicyDetailUpdate_aspxMsgInvalidDateRange")), Color.Red, phErrorMsgBoxLocal);
			}

			partnerSsoAppsPolicies.ThursdayStartTime = retTime[0];
			partnerSsoAppsPolicies.ThursdayEndTime = retTime[1];

            partnerSsoAppsPolicies.FridayAccessType = GetAccessType(ddlFriday_Access_Type);
			retTime = CreateTimeField(partnerSsoAppsPolicies.FridayAccessType.Value,
				ddlFriday_Start_Time_HH, ddlFriday_Start_Time_MM, ddlFriday_Start_Time_AMPM,
				ddlFriday_End_Time_HH, ddlFriday_End_Time_MM, ddlFriday_End_Time_AMPM,
				out result);

			if (result && !invalidDateRange)
			{
				invalidDateRange = true;
				DisplayFormErrorMsg((GetSystemMessage("frmTitleClientSSOPolicyDetailUpdate_aspxMsgInvalidDateRange")), Color.Red, phErrorMsgBoxLocal);
			}

			partnerSsoAppsPolicies.FridayStartTime = retTime[0];
			partnerSsoAppsPolicies.FridayEndTime = retTime[1];

            partnerSsoAppsPolicies.SaturdayAccessType = GetAccessType(ddlSaturday_Access_Type);
			retTime = CreateTimeField(partnerSsoAppsPolicies.SaturdayAccessType.Value,
				ddlSaturday_Start_Time_HH, ddlSaturday_Start_Time_MM, ddlSaturday_Start_Time_AMPM,
				ddlSaturday_End_Time_HH, ddlSaturday_End_Time_MM, ddlSaturday_End_Time_AMPM,
				out result);

			if (result && !invalidDateRange)
			{
				invalidDateRange = true;
				DisplayFormErrorMsg((GetSystemMessage("frmTitleClientSSOPolicyDetailUpdate_aspxMsgInvalidDateRange")), Color.Red, phErrorMsgBoxLocal);
			}

			partnerSsoAppsPolicies.SaturdayStartTime = retTime[0];
			partnerSsoAppsPolicies.SaturdayEndTime = retTime[1];

            partnerSsoAppsPolicies.SundayAccessType = GetAccessType(ddlSunday_Access_Type);
			retTime = CreateTimeField(partnerSsoAppsPolicies.SundayAccessType.Value, ddlSunday_Start_Time_HH, ddlSunday_Start_Time_MM, ddlSunday_Start_Time_AMPM, ddlSunday_End_Time_HH, ddlSunday_End_Time_MM, ddlSunday_End_Time_AMPM, out result);
            
            if (result && !invalidDateRange)
			{
				invalidDateRange = true;
				DisplayFormErrorMsg((GetSystemMessage("frmTitleClientSSOPolicyDetailUpdate_aspxMsgInvalidDateRange")), Color.Red, phErrorMsgBoxLocal);
			}

			partnerSsoAppsPolicies.SundayStartTime = retTime[0];
			partnerSsoAppsPolicies.SundayEndTime = retTime[1];

            // Either a field error or a bad time window cancels the save, and the caller then
            // returns without writing.
            if (invalidDateRange || errorFlag)
                return false;

			newSettings = retVal.ToString();
			return true;
		}

		/// <summary>
		/// Fills every form control from a stored policy, or with defaults when given null. Each
		/// day starts as access type 1, running from 9:00 unflagged to 5:00 flagged, which
		/// CreateTimeField would read as the same window as its 09:00 to 17:00 default.
		/// </summary>
		private void SetControls(TablePartnerSSOAppsPolicies ospSessionPartnerSsoAppsPolicies)
        {
			// Starting values for each day, in Monday-to-Sunday groups of five; they are replaced
			// from the stored policy when one is given.
			short mhour = 9, mminute = 0;
			bool mampm = false;
			short mehour = 5, meminute = 0;
			bool meampm = true;
			short mType = 1;
			short thour = 9, tminute = 0;
			bool tampm = false;
			short tehour = 5, teminute = 0;
			bool teampm = true;
			short tType = 1;
			short whour = 9, wminute = 0;
			bool wampm = false;
			short wehour = 5, weminute = 0;
			bool weampm = true;
			short wType = 1;
			short rhour = 9, rminute = 0;
			bool rampm = false;
			short rehour = 5, reminute = 0;
			bool reampm = true;
			short rType = 1;
			short fhour = 9, fminute = 0;
			bool fampm = false;
			short fehour = 5, feminute = 0;
			bool feampm = true;
			short fType = 1;
			short shour = 9, sminute = 0;
			bool sampm = false;
			short sehour = 5, seminute = 0;
			bool seampm = true;
			short sType = 1;
			short suhour = 9, suminute = 0;
			bool suampm = false;
			short suehour = 5, sueminute = 0;
			bool sueampm = true;
			short suType = 1;


			// With no stored policy, enforcement defaults to LoginUsingPartnerSsoSite and the IP
			// box is left unchecked; the name and IP text boxes are not touched.
			if (ospSessionPartnerSsoAppsPolicies == null)
			{
				SyleLioClassLib.Extensions.DropDownListExtensions.PopulateSsoPolicyEnforcement(ddlSSO_Policy_Enforment, ((int)SSOAppsStartOptionsEnum.LoginUsingPartnerSsoSite).ToString());
				chkNoAddress.Checked = false;
			}
			else
            {
				SyleLioClassLib.Extensions.DropDownListExtensions.PopulateSsoPolicyEnforcement(ddlSSO_Policy_Enforment, ospSessionPartnerSsoAppsPolicies.PartnerUserIdentityType.ToString());

				// The defaults are passed by ref so SplitTimeField can replace them with the hour,
				// minute and flag parsed from the stored text.
				SyleLioClassLib.Util.SplitTimeField(ospSessionPartnerSsoAppsPolicies.MondayStartTime, ref mhour, ref mminute, ref mampm);
				SyleLioClassLib.Util.SplitTimeField(ospSessionPartnerSsoAppsPolicies.MondayEndTime, ref mehour, ref meminute, ref meampm);
				// The access type is read with .Value, so the stored row is expected to carry a
				// type for every day.
				mType = ospSessionPartnerSsoAppsPolicies.MondayAccessType.Value;

				SyleLioClassLib.Util.SplitTimeField(ospSessionPartnerSsoAppsPolicies.TuesdayStartTime, ref thour, ref tminute, ref tampm);
				SyleLioClassLib.Util.SplitTimeField(ospSessionPartnerSsoAppsPolicies.TuesdayEndTime, ref tehour, ref teminute, ref teampm);
				tType = ospSessionPartnerSsoAppsPolicies.TuesdayAccessType.Value;

				SyleLioClassLib.Util.SplitTimeField(ospSessionPartnerSsoAppsPolicies.WednesdayStartTime, ref whour, ref wminute, ref wampm);
				SyleLioClassLib.Util.SplitTimeField(ospSessionPartnerSsoAppsPolicies.WednesdayEndTime, ref wehour, ref weminute, ref weampm);
				wType = ospSessionPartnerSsoAppsPolicies.WednesdayAccessType.Value;

				SyleLioClassLib.Util.SplitTimeField(ospSessionPartnerSsoAppsPolicies.ThursdayStartTime, ref rhour, ref rminute, ref rampm);
				SyleLioClassLib.Util.SplitTimeField(ospSessionPartnerSsoAppsPolicies.ThursdayEndTime, ref rehour, ref reminute, ref reampm);
				rType = ospSessionPartnerSsoAppsPolicies.ThursdayAccessType.Value;

				SyleLioClassLib.Util.SplitTimeField(ospSessionPartnerSsoAppsPolicies.FridayStartTime, ref fhour, ref fminute, ref fampm);
				SyleLioClassLib.Util.SplitTimeField(ospSessionPartnerSsoAppsPolicies.FridayEndTime, ref fehour, ref feminute, ref feampm);
				fType = ospSessionPartnerSsoAppsPolicies.FridayAccessType.Value;

				SyleLioClassLib.Util.SplitTimeField(ospSessionPartnerSsoAppsPolicies.SaturdayStartTime, ref shour, ref sminute, ref sampm);
				SyleLioClassLib.Util.SplitTimeField(ospSessionPartnerSsoAppsPolicies.SaturdayEndTime, ref sehour, ref seminute, ref seampm);
				sType = ospSessionPartnerSsoAppsPolicies.SaturdayAccessType.Value;

				SyleLioClassLib.Util.SplitTimeField(ospSessionPartnerSsoAppsPolicies.SundayStartTime, ref suhour, ref suminute, ref suampm);
				SyleLioClassLib.Util.SplitTimeField(ospSessionPartnerSsoAppsPolicies.SundayEndTime, ref suehour, ref sueminute, ref sueampm);
				suType = ospSessionPartnerSsoAppsPolicies.SundayAccessType.Value;
	
				// An empty stored name leaves the text box as it was rather than clearing it.
				if (!ospSessionPartnerSsoAppsPolicies.AppPolicyName.IsNullOrEmpty())
				{
					tbxPolicy_NameData.Text = ospSessionPartnerSsoAppsPolicies.AppPolicyName;
				}

				// The box is checked only for a non-empty prefix, which matches GetControls
				// storing null when the box is unchecked.
				if (!ospSessionPartnerSsoAppsPolicies.IPWhiteListPrefix.IsNullOrEmpty())
				{
                    chkNoAddress.Checked = true;
					tbxServerIPAddress.Text = ospSessionPartnerSsoAppsPolicies.IPWhiteListPrefix;
				}
				else
				{
                    chkNoAddress.Checked = false;
				}
			}

			// Each dropdown is populated and given its selected value in one call; the access type
			// list receives the type as a string, for example "1".
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateHours(ddlMonday_Start_Time_HH, mhour);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateMinutesTimeSpan(ddlMonday_Start_Time_MM, mminute);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateAmPm(ddlMonday_Start_Time_AMPM, mampm);

			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateSsoAccessTimeOptions(ddlMonday_Access_Type, mType.ToString());
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateHours(ddlMonday_End_Time_HH, mehour);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateMinutesTimeSpan(ddlMonday_End_Time_MM, meminute);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateAmPm(ddlMonday_End_Time_AMPM, meampm);
			// Time dropdowns stay enabled only for the time-restricted type, matching what the day
			// handlers do when the type changes later.
			if (mType != ((int)DaysAccessTypeEnum.TimeRestrictedAccess))
			{
				ddlMonday_Start_Time_HH.Enabled = false;
				ddlMonday_Start_Time_MM.Enabled = false;
				ddlMonday_Start_Time_AMPM.Enabled = false;
				ddlMonday_End_Time_HH.Enabled = false;
				ddlMonday_End_Time_MM.Enabled = false;
				ddlMonday_End_Time_AMPM.Enabled = false;
			}

			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateHours(ddlTuesday_Start_Time_HH, thour);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateMinutesTimeSpan(ddlTuesday_Start_Time_MM, tminute);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateAmPm(ddlTuesday_Start_Time_AMPM, tampm);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateSsoAccessTimeOptions(ddlTuesday_Access_Type, tType.ToString());
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateHours(ddlTuesday_End_Time_HH, tehour);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateMinutesTimeSpan(ddlTuesday_End_Time_MM, teminute);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateAmPm(ddlTuesday_End_Time_AMPM, teampm);
			if (tType != ((int)DaysAccessTypeEnum.TimeRestrictedAccess))
			{
				ddlTuesday_Start_Time_HH.Enabled = false;
				ddlTuesday_Start_Time_MM.Enabled = false;
				ddlTuesday_Start_Time_AMPM.Enabled = false;
				ddlTuesday_End_Time_HH.Enabled = false;
				ddlTuesday_End_Time_MM.Enabled = false;
				ddlTuesday_End_Time_AMPM.Enabled = false;
			}

			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateHours(ddlWednesday_Start_Time_HH, whour);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateMinutesTimeSpan(ddlWednesday_Start_Time_MM, wminute);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateAmPm(ddlWednesday_Start_Time_AMPM, wampm);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateSsoAccessTimeOptions(ddlWednesday_Access_Type, wType.ToString());
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateHours(ddlWednesday_End_Time_HH, wehour);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateMinutesTimeSpan(ddlWednesday_End_Time_MM, weminute);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateAmPm(ddlWednesday_End_Time_AMPM, weampm);
			if (wType != ((int)DaysAccessTypeEnum.TimeRestrictedAccess))
			{
				ddlWednesday_Start_Time_HH.Enabled = false;
				ddlWednesday_Start_Time_MM.Enabled = false;
				ddlWednesday_Start_Time_AMPM.Enabled = false;
				ddlWednesday_End_Time_HH.Enabled = false;
				ddlWednesday_End_Time_MM.Enabled = false;
				ddlWednesday_End_Time_AMPM.Enabled = false;
			}

			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateHours(ddlThursday_Start_Time_HH, rhour);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateMinutesTimeSpan(ddlThursday_Start_Time_MM, rminute);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateAmPm(ddlThursday_Start_Time_AMPM, rampm);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateSsoAccessTimeOptions(ddlThursday_Access_Type, rType.ToString());
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateHours(ddlThursday_End_Time_HH, rehour);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateMinutesTimeSpan(ddlThursday_End_Time_MM, reminute);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateAmPm(ddlThursday_End_Time_AMPM, reampm);
			if (rType != ((int)DaysAccessTypeEnum.TimeRestrictedAccess))
			{
				ddlThursday_Start_Time_HH.Enabled = false;
				ddlThursday_Start_Time_MM.Enabled = false;
				ddlThursday_Start_Time_AMPM.Enabled = false;
				ddlThursday_End_Time_HH.Enabled = false;
				ddlThursday_End_Time_MM.Enabled = false;
				ddlThursday_End_Time_AMPM.Enabled = false;
			}

			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateHours(ddlFriday_Start_Time_HH, fhour);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateMinutesTimeSpan(ddlFriday_Start_Time_MM, fminute);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateAmPm(ddlFriday_Start_Time_AMPM, fampm);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateSsoAccessTimeOptions(ddlFriday_Access_Type, fType.ToString());
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateHours(ddlFriday_End_Time_HH, fehour);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateMinutesTimeSpan(ddlFriday_End_Time_MM, feminute);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateAmPm(ddlFriday_End_Time_AMPM, feampm);
			if (fType != ((int)DaysAccessTypeEnum.TimeRestrictedAccess))
			{
				ddlFriday_Start_Time_HH.Enabled = false;
				ddlFriday_Start_Time_MM.Enabled = false;
				ddlFriday_Start_Time_AMPM.Enabled = false;
				ddlFriday_End_Time_HH.Enabled = false;
				ddlFriday_End_Time_MM.Enabled = false;
				ddlFriday_End_Time_AMPM.Enabled = false;
			}

			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateHours(ddlSaturday_Start_Time_HH, shour);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateMinutesTimeSpan(ddlSaturday_Start_Time_MM, sminute);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateAmPm(ddlSaturday_Start_Time_AMPM, sampm);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateSsoAccessTimeOptions(ddlSaturday_Access_Type, sType.ToString());
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateHours(ddlSaturday_End_Time_HH, sehour);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateMinutesTimeSpan(ddlSaturday_End_Time_MM, seminute);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateAmPm(ddlSaturday_End_Time_AMPM, seampm);
			if (sType != ((int)DaysAccessTypeEnum.TimeRestrictedAccess))
			{
				ddlSaturday_Start_Time_HH.Enabled = false;
				ddlSaturday_Start_Time_MM.Enabled = false;
				ddlSaturday_Start_Time_AMPM.Enabled = false;
				ddlSaturday_End_Time_HH.Enabled = false;
				ddlSaturday_End_Time_MM.Enabled = false;
				ddlSaturday_End_Time_AMPM.Enabled = false;
			}

			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateHours(ddlSunday_Start_Time_HH, suhour);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateMinutesTimeSpan(ddlSunday_Start_Time_MM, suminute);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateAmPm(ddlSunday_Start_Time_AMPM, suampm);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateSsoAccessTimeOptions(ddlSunday_Access_Type, suType.ToString());
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateHours(ddlSunday_End_Time_HH, suehour);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateMinutesTimeSpan(ddlSunday_End_Time_MM, sueminute);
			SyleLioClassLib.Extensions.DropDownListExtensions.PopulateAmPm(ddlSunday_End_Time_AMPM, sueampm);
			if (suType != ((int)DaysAccessTypeEnum.TimeRestrictedAccess))
			{
				ddlSunday_Start_Time_HH.Enabled = false;
				ddlSunday_Start_Time_MM.Enabled = false;
				ddlSunday_Start_Time_AMPM.Enabled = false;
				ddlSunday_End_Time_HH.Enabled = false;
				ddlSunday_End_Time_MM.Enabled = false;
				ddlSunday_End_Time_AMPM.Enabled = false;
			}
		}

		/// <summary>
		/// Loads the stored policy into the form when editing or copying, or sets defaults for a
		/// new one, using its own connection. For a non-super-admin, the same partner check as on
		/// save applies.
		/// </summary>
		private void SetDataFields()
		{
            var conn = new Connection();
            var interfacePolicy = new InterfacePartnerSsoAppsPolicies();

			try
			{
				if (conn.Connect())
				{
					conn.OpenConnection();

                    if (!IsUpdate)
                    {
                        SetControls(null);
                    }
                    else
                    {
                        // Loaded by id. A missing row shows the interface's last error and leaves
                        // the form unfilled.
                        var partnerSsoAppsPolicies = interfacePolicy.GetPartnerSsoAppsPolicies(conn, _id);

                        if (partnerSsoAppsPolicies != null)
                        {
                            if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) && partnerSsoAppsPolicies.PartnerId != _partnerId)
                            {
                                WriteRoleViolationAudit(GetType().Name, "invalid request");
                                Response.Redirect("home.aspx", false);
                                return;
                            }

                            // For a copy, the name becomes the localized copy label, a space and
                            // the stored name; for example, a label "Copy" and the name "Office"
                            // give "Copy Office".
                            string copyPolicy = string.Empty;
                            if (_copy)
                                copyPolicy = GetSystemMessage("frmTitleClientSSORoleDetailLabelCopy_aspx") + " ";

                            if (!partnerSsoAppsPolicies.AppPolicyName.IsNullOrEmpty())
                                copyPolicy += partnerSsoAppsPolicies.AppPolicyName;

                            // The row is renamed in memory only; SetControls then shows that name
                            // in the text box.
                            partnerSsoAppsPolicies.AppPolicyName = copyPolicy;

                            // Writing -1 makes the next postback load _id as -1, so saving a copy
                            // inserts a new policy. The header is left to the add mode of
                            // SetPageTitle.
                            if (_copy)
                                this.ViewState["PartnerPolicyId"] = -1;
                            else
                            {
                                // When editing, the header and title show the stored name.
                                lblPageHeader.Text = GetSystemMessage("frmTitleClientSSOPolicyDetailUpdate_aspx").Replace("%1", copyPolicy);
                                this.Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleClientSSOPolicyDetailUpdate_aspx").Replace("%1", copyPolicy);
                            }

                            SetControls(partnerSsoAppsPolicies);
                        }
                        else
                        {
                            DisplayFormErrorMsg(interfacePolicy.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                        }
                    }
				}
				else
				{
					DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal);
				}
			}
			catch (Exception ex)
			{
				DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal);
			}
			finally
			{
				conn.CloseConnection();
			}
		}

		/// <summary>
		/// Chooses the captions: update when editing a saved policy that is not being copied,
		/// otherwise add, in which case the title and header are also reset to the add texts.
		/// </summary>
		private void SetPageTitle()
        {
			if (IsUpdate && !_copy)
			{
                // The New link is made visible in both branches.
                hplNew.Visible = true;

				btnAction.Text = GetSystemMessage("GEN_ButtonUpdate");
				btlSave.Text = GetSystemMessage("GEN_ButtonUpdate");
			}
			else
            {
                hplNew.Visible = true;

				Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleClientSSOPolicyDetailAdd_aspx");
				lblPageHeader.Text = GetSystemMessage("frmTitleClientSSOPolicyDetailAdd_aspx");
				btnAction.Text = GetSystemMessage("GEN_ButtonAdd");
				btlSave.Text = GetSystemMessage("GEN_ButtonAdd");
			}
		}

		/// <summary>
		/// Collects the keys of all checked app rows and sends the whole list, with the partner id
		/// and policy id, in one call. An empty list is sent when nothing is checked. _id must
		/// already hold the saved policy's id.
		/// </summary>
		private bool UpdateApps(Connection conn)
		{
			ArrayList appsIdArray = new ArrayList();
			foreach (EO.Web.GridItem item in GridApps.CheckedItems)
			{
				// The row key text is converted to an int by ConvertIdToInt32 before it goes into
				// the untyped ArrayList.
				int id = item.Key.ToString().ConvertIdToInt32();
				appsIdArray.Add(id);
			}

			var interfacePolicyApps = new InterfacePartnerSsoAppsPoliciesApps();

			bool result = interfacePolicyApps.UpdateAllPartnerSsoAppsPolicies(conn, _partnerId, _id, appsIdArray);
			// The error is shown here, so callers only need the returned bool.
			if (!result)
			{
				DisplayFormErrorMsg(interfacePolicyApps.GetLastError(), Color.Red, phErrorMsgBoxLocal);
			}
			return result;
		}

		/// <summary>
		/// Same as UpdateApps, but for the roles grid and through a different interface class.
		/// </summary>
		private bool UpdateRoles(Connection conn)
		{
			ArrayList roleIdArray = new ArrayList();
			foreach (EO.Web.GridItem item in Grid1.CheckedItems)
			{
				int id = item.Key.ToString().ConvertIdToInt32();
				roleIdArray.Add(id);
			}

			var interfacePartnerUserSso = new InterfacePartnerUserSso();

			bool result = interfacePartnerUserSso.UpdateAllPartnerPoliciesRoles(conn, _partnerId, _id, roleIdArray);
			if (!result)
			{
				DisplayFormErrorMsg(interfacePartnerUserSso.GetLastError(), Color.Red, phErrorMsgBoxLocal);
			}
			return result;
		}
	}
}
