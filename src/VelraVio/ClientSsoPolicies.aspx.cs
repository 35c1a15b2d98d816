using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using EO.Web;

namespace VelraVio
{
	public partial class ClientSsoPolicies : spCommonPage
	{
		#region Member Overridden Methods

		protected void Page_Load(object sender, EventArgs e)
		{
			//Check authentication on the page.
			//Note, make sure m_userRole has been initialized after this call.
			CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());

			//If the current use is not super admin, 
			//then, we will set current partner ID to user's partner ID.
			//otherwise, we will retrieve the partner ID in the session
			if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
			{
				// Non-super administrators are always limited to their own partner, whatever
				// partner filter is in session.
				_partnerId = m_ospSession.PartnerId;
			}
			else if (Session["FilterPartnerId"] != null)
			{
				_partnerId = (int)Session["FilterPartnerId"];
			}
			else
			{
				// A super administrator with no partner filter in session has no partner to show,
				// so the request is audited and sent home.
				WriteRoleViolationAudit(GetType().Name, "invalid request");
				Response.Redirect("home.aspx", true);
				return;
			}

			//Header stuff
			if (!IsPostBack)
			{
				//Page title
				Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleClientSSOPolicies_aspx");

				SetCurrentTab(
					NavigationTabs.m_SSOTab, NavigationTabs.m_SSOTabPolicies, null);			

				lblPageHeader.Text = GetSystemMessage("GEN_LabelSSOClientPolicies");
				hplNew.Text = GetSystemMessage("GEN_LabelNew");
				hplDeleteSelected.Text = GetSystemMessage("GEN_DeleteSelected");

				// The header checkbox calls the page's check_all script to toggle every row.
				Grid1.Columns[0].HeaderText = "<input type=\"checkbox\" onclick=\"check_all();\" />";
				// Column 1 renders edit, delete and copy icons. The row value fills {0}, and those
				// icons raise the commands handled in scriptEvent_Command.
				Grid1.Columns[1].DataFormat = VelraVio.utilities.eo.GridActionUtil.BuildGridIconAction(
					VelraVio.utilities.eo.GridActionUtil.EDIT_DELETE_COPY_GRID_ACTIONS,
					"{0}");
				Grid1.Columns[1].HeaderText = GetSystemMessage("GEN_LabelGridAction");
				Grid1.Columns[2].HeaderText = GetSystemMessage("GEN_LabelClientSSOPolicyName");
				Grid1.Columns[3].HeaderText = GetSystemMessage("GEN_LabelClientSSOPolicyViolationAction");
				BuildGrid();
			}
		}

		/// <summary>
		/// Runs from the confirmation dialog. It deletes whatever DeleteItems last stored in
		/// session for the current _partnerId, then reloads the grid whether or not the deletion
		/// succeeded.
		/// </summary>
		protected void btnConfirm_Click(object sender, EventArgs e)
		{
			string errorMessage;
			//delete device will work on plural devices
			if (WebUtil.DeleteItems(
				SyleLioClassLib.Enums.DeleteDialogItemEnum.ClientSsoPolicy,
				_partnerId,
				(ArrayList)Session["DeletedPolicyIds"],
				(ArrayList)Session["DeleteDeviceAudit"],
				false,
				out errorMessage,
				this))
			{
				AddToastSuccessMessage(Page, GetType(), GetSystemMessage("PolicyDeleteSucceeded"));
			}
			else
			{
				AddToastErrorMessage(Page, GetType(), GetSystemMessage("PolicyDeleteFailed"));
			}

			BuildGrid();
		}
		#endregion Member Overridden Methods

		#region Control Events

		protected void hplDeleteSelected_Click(object sender, EventArgs e)
		{
			DeleteItems();
		}

		protected void scriptEvent_Command(object sender, CommandEventArgs e)
		{
			int policyId = e.CommandArgument.ToString().ToInt32();

			//handle edit action
			//Go to policy details page
			if (e.CommandName.Equals("Edit", StringComparison.OrdinalIgnoreCase) ||
				e.CommandName.Equals("New", StringComparison.OrdinalIgnoreCase) ||
				e.CommandName.Equals("Apps", StringComparison.OrdinalIgnoreCase) ||
				e.CommandName.Equals("Users", StringComparison.OrdinalIgnoreCase)
				)
			{
				Session["FilterPartnerPolicyId"] = policyId;
				Response.Redirect("clientssopolicydetail.aspx", true);
				return;
			}

			//handle copy action
			if (e.CommandName.Equals("Copy", StringComparison.OrdinalIgnoreCase))
			{
				// The detail page reads this flag together with the policy id to open a copy
				// instead of an edit.
				Session["FilterPartnerCopy"] = true;
				Session["FilterPartnerPolicyId"] = policyId;
				Response.Redirect("clientssopolicydetail.aspx", true);
				return;
			}

			//handle delete action
			if (e.CommandName.Equals("Delete", StringComparison.OrdinalIgnoreCase))
			{
				// Zero never names an existing policy, so the delete request is dropped.
				if (policyId == 0)
				{
					return;
				}

				DeleteItems(policyId);
				return;
			}

			//handle manage users action
			if (e.CommandName.Equals("Users", StringComparison.OrdinalIgnoreCase))
			{
				Session["FilterPartnerId"] = policyId;
				Response.Redirect("partnerSSOUsers.aspx", true);
				return;
			}
		}
		#endregion Control Events

		#region Private Methods

		private void BuildGrid()
		{
			//Connect to the database and get the policies
			Connection aConn = new Connection();
			// The connection is closed in finally, so it is released even when Connect fails or
			// binding throws.
			try
			{
				if (aConn.Connect(false))
				{
					aConn.OpenConnection();
					DataSet dsGrid = WebUtil.BuildClientSsoPolicesGridEx(aConn, _partnerId);
					Grid1.DataSource = dsGrid.Tables[0];
					Grid1.DataBind();
				}
				else
				{
					DisplayFormErrorMsg(aConn.GetLastError(), Color.Red, null, false);
				}
			}
			catch (Exception ex)
			{
				DisplayFormErrorMsg(ex.Message, Color.Red, null, false);
			}
			finally
			{
				aConn.CloseConnection();
			}
		}

		/// <summary>
		/// The single policyId from a row action is used on its own; without it the checked rows
		/// are. The results go into session so the confirmation dialog's postback can act on them.
		/// </summary>
		private void DeleteItems(int? policyId = null)
		{
			if (Grid1.CheckedItems.Length == 0 && !policyId.HasValue)
			{
				DisplayFormErrorMsg(GetSystemMessage("frmTitleAudit_aspxMsgNoItemsChecked"), Color.Red, phErrorMsgBoxLocal, false);
				return;
			}

			//session variables used by Action
			ArrayList deleteDeviceIds = new ArrayList(), deleteDeviceAudits = new ArrayList();

			//list of devices used for confirmation
			StringBuilder sbder = new StringBuilder(GetSystemMessage("DeleteConfirmationMessage")
				.Replace("%1", "policies"))
					.Append("<br/><br/>")
				;

			//iterator
			int firstTen = -1;

			//grid
			int checkedItems = Grid1.CheckedItems.Length;

			//add all selected items to the collections and the first 10 to the message array
			foreach (GridItem gridItem in Grid1.CheckedItems)
			{
				// A row's own delete icon names the one policy to delete; the checked rows are left out.
				if (policyId.HasValue)
				{
					break;
				}

				// Counts from zero, so items 0–9 are listed by name. Every checked key is queued for
				// deletion. When the eleventh item is reached, the loop adds an overflow line once.
				// For example, with 15 checked items the overflow is added at firstTen = 10 and
				// reports 15 - 10 = 5 more.
				firstTen++;

				//add to audit
				deleteDeviceAudits.Add(gridItem.Cells[2].Value);

				//add to session
				deleteDeviceIds.Add(gridItem.Key.ToInt32());

				//add to confirmation message
				//per UX requirements only list the first 10 items
				if (firstTen < 10)
				{
					//add to message
					sbder.Append(System.Web.HttpUtility.HtmlEncode(Convert.ToString(gridItem.Cells[2].Value))).Append("<br/>");
				}
				else if (firstTen == 10)
				{
					//stop processing and summarize the rest
					sbder.Append(GetSystemMessage("ConfirmationOverflowMessage"))
						.Append("<br/>")
						.Replace("%1", (checkedItems - firstTen).ToString())
						;

					//continue with the next item
					continue;
				}
			}

			//if the single selection checkbox is turned on
			//and there was no checkbox selected
			if (deleteDeviceIds.Count == 0 && policyId.HasValue)
			{
				//get the row
				foreach (GridItem gridItem in Grid1.Items)
				{
					// The policy name is taken from the grid row so the confirmation and the audit
					// can show it. The id is queued after the loop even when no row matches.
					if (policyId == gridItem.Key.ToInt32())
					{
						//add policy to the confirmation dialog
						sbder.Append(System.Web.HttpUtility.HtmlEncode(Convert.ToString(gridItem.Cells[2].Value))).Append("<br/>");
						deleteDeviceAudits.Add(gridItem.Cells[2].Value);
						break;//there should only be 1 anyway
					}
				}
				//add policy to the delete list
				deleteDeviceIds.Add(policyId);
			}

			//store the session values
			Session["DeletedPolicyIds"] = deleteDeviceIds;
			Session["DeleteDeviceAudit"] = deleteDeviceAudits;
			lblMessage.Text = sbder.ToString();
			// Only shows the dialog. Nothing is deleted until btnConfirm is clicked.
			Dialog1.InitialState = EO.Web.DialogState.Visible;
		}

		/// <summary>
		/// Stays -1 until Page_Load assigns a partner. Every path that reaches the handlers sets it
		/// first.
		/// </summary>
		private int _partnerId = -1;
		#endregion Private Methods
	}
}
