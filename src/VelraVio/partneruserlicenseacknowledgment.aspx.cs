/*
 * Lists license acknowledgments for the users of one chosen partner, with an optional user-name
 * filter, and only super admins may view it. On first load, Page_Load restores the saved filter
 * and partner from Session, fills the labels and the partner list, sets up the grid columns and
 * then calls BuildGrid. The event handlers change one setting and rebuild the grid. BuildGrid
 * takes the partner only from Session["FilterPartnerId"], so that key must be written before
 * BuildGrid is called. The page size is saved through UserUiSettings and read back on later
 * requests.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using SyleLioClassLib;
using SyleLioClassLib.AuthServerAPI.Database.Handlers.PartnerUser.LicenseAcknowledgment;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;

namespace VelraVio
{
	public partial class partneruserlicenseacknowledgment : spCommonPage
	{
		// ReSharper disable once InconsistentNaming
		private int _partnerId = -1;
		private FilterComparatorType _partnerUserComparator = FilterComparatorType.None;

		protected void Page_Load(object sender, EventArgs e)
		{
			CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleApplicationOwnerList());
			SetCurrentTab(NavigationTabs.m_ClientTab, Page.Title);

			// Users who pass the session check but are not super admins get a role-violation audit
			// and are sent home. Passing true to Redirect ends the response, and the return stops
			// anything else from running.
			if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
			{
				WriteRoleViolationAudit(GetType().Name, string.Empty);
				Response.Redirect("home.aspx", true);
				return;
			}

			if (!IsPostBack)
			{
				if (Session["PartnerFilterUserName"] != null)
				{
					tbxUserFilter.Text = (string)Session["PartnerFilterUserName"];
				}

				if (Session["PartnerUserNameFilterCompare"] != null)
				{
					// The comparator is stored in Session as the string form of its integer id,
					// and Find turns it back into a FilterComparatorType.
					_partnerUserComparator = FilterComparatorType.Find(Session["PartnerUserNameFilterCompare"].ToString().ToInt32());
				}

				// If Find gave null, the dropdown falls back to selecting id 0.
				ddlFilterComparator.PopulateFilterComparatorType(_partnerUserComparator?.Id ?? 0);
				// With the None comparator this hides the filter box and its button and clears the
				// restored filter text.
				UpdateComparatorTextBox(_partnerUserComparator);

				if (Session["FilterPartnerId"] != null)
				{
					_partnerId = (int)Session["FilterPartnerId"];
				}

				// The value is written back even when nothing was saved, so BuildGrid reads -1 in
				// that case.
				Session["FilterPartnerId"] = _partnerId;

				// read translation text for client and user filter
				lblPageHeader.Text = GetSystemMessage("PartnerUserLicenseAcknowledgmentPageHeader");
				lblClient.Text = GetSystemMessage("PartnerUserLicenseAcknowledgmentAccountText");
				lblUserFilter.Text = GetSystemMessage("PartnerUserLicenseAcknowledgmentFilterUsersText");
				lblPageSize.Text = GetSystemMessage("PartnerUserLicenseAcknowledgmentPageSizeText");

				LoadPartners();

				//set up the columns
				Grid1.Columns[0].HeaderText = "Company";
				Grid1.Columns[1].HeaderText = "User";
				Grid1.Columns[2].HeaderText = "Login Name";
				Grid1.Columns[3].HeaderText = "Acknowledgment Date";
				// Both date columns use the date-time format from the current session.
				Grid1.Columns[3].DataFormat = m_ospSession.DateTimeGridColumnDataFormat;
				Grid1.Columns[4].HeaderText = "Expires Date";
				Grid1.Columns[4].DataFormat = m_ospSession.DateTimeGridColumnDataFormat;

				BuildGrid();
			}
		}

		protected void btnFilterUsers_Click(object sender, ImageClickEventArgs e)
		{
			ViewState["PartnerFilterUserName"] = tbxUserFilter.Text;
			BuildGrid();
		}

		protected void ddlClient_SelectedIndexChanged(object sender, EventArgs e)
		{
			// The parsed value goes into Session because that is the only place BuildGrid reads
			// the partner from.
			_partnerId = ddlClient.SelectedValue.ToInt32();

			if (_partnerId >= 0)
			{
				Session["FilterPartnerId"] = _partnerId;
			}

			Session["FilterPartnerId"] = _partnerId;
			BuildGrid();
		}

		protected void ddlFilterComparator_SelectedIndexChanged(object sender, EventArgs e)
		{
			UpdateComparatorTextBox(FilterComparatorType.Find(ddlFilterComparator.SelectedValue.ToInt32()));
			BuildGrid();
		}

		protected void ddlPageSize_SelectedIndexChanged(object sender, EventArgs e)
		{
			var selectedPageSize = ddlPageSize.SelectedValue.ConvertIdToInt32();
			// The value -1 means there was no usable selection, and 20 rows is used instead.
			selectedPageSize = selectedPageSize != -1 ? selectedPageSize : 20;
			// The size is saved through the Response, and BuildGrid reads it back from the Request
			// when it is called without an explicit size.
			UserUiSettings.SaveLicenseAckPageSize(Response, selectedPageSize.ToString());
			BuildGrid(selectedPageSize);
		}

		/// <summary>
		/// An inPageSize of -1 means the saved page size is used. When the Session holds no
		/// partner, or holds 0, the method returns without binding, which leaves the grid as it
		/// was.
		/// </summary>
		public void BuildGrid(int inPageSize = -1)
		{
			var partnerId = 0;

			if (Session["FilterPartnerId"] != null)
			{
				partnerId = (int)Session["FilterPartnerId"];
			}

			if (partnerId == 0)
			{
				return;
			}

			var pageSize = inPageSize == -1 ? UserUiSettings.GetLicenseAckPageSize(Request) : inPageSize;

			WebUtil.SetPagerSize(Grid1, pageSize, 17);
			ddlPageSize.PopulateGridPageSizeLength(pageSize.ToString());

			var handler = new GetPartnerUserLicenseAcknowledgments.Handler();
			// The filter text and comparator come from the controls as they are now, not from
			// Session or the private fields.
			var query = new GetPartnerUserLicenseAcknowledgments.Query(partnerId, tbxUserFilter.Text, FilterComparatorType.Find(ddlFilterComparator.SelectedValue.ToInt32()));

			var response = handler.Handle(query);
			Grid1.DataSource = response;
			Grid1.DataBind();

			// A saved page index is used only once: it is applied, adjusted to the pager and then
			// cleared, so later rebuilds do not jump back to it.
			if (Session["LicenseAcknowledgmentCurrentPage"] == null)
			{
				return;
			}
			Grid1.CurrentPage = (int)Session["LicenseAcknowledgmentCurrentPage"];
			WebUtil.AdjustSavedPageSize(Grid1);
			Session["LicenseAcknowledgmentCurrentPage"] = null;

		}

		/// <summary>
		/// Fills ddlClient with the partner list and shows any failure in the local error box. The
		/// finally block closes the connection even when Connect failed.
		/// </summary>
		private void LoadPartners()
		{
			var dbConn = new Connection();

			try
			{
				if (dbConn.Connect(false))
				{
					dbConn.OpenConnection();

					InterfacePartner interfacePartner = new InterfacePartner();
					DataSet ds = interfacePartner.GetPartnerList(dbConn);

					if (ds == null)
					{
						// A null DataSet becomes an exception so that the catch shows the
						// interface's own last error.
						throw new Exception(interfacePartner.GetLastError());
					}

					ddlClient.PopulatePartners(ds, true, false);
				}
				else
				{
					DisplayFormErrorMsg(dbConn.GetLastError(), System.Drawing.Color.Red, phErrorMsgBoxLocal);
				}
			}
			catch (Exception ex)
			{
				DisplayFormErrorMsg(ex.Message, System.Drawing.Color.Red, phErrorMsgBoxLocal);
			}
			finally
			{
				dbConn.CloseConnection();
			}
		}

		private void UpdateComparatorTextBox(FilterComparatorType partnerUserComparator)
		{
			tbxUserFilter.Visible = partnerUserComparator != FilterComparatorType.None;
			btnFilterUsers.Visible = partnerUserComparator != FilterComparatorType.None;

			if (partnerUserComparator == FilterComparatorType.None)
			{
				tbxUserFilter.Text = string.Empty;
			}
		}


	}
}
