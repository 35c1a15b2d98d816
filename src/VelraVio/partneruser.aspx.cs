/*
 * Lists the users of a partner in a grid, filtered by partner, role, VIP flag and a login-name
 * text with a comparator, and lets users open, view or delete them. Filter state is carried
 * between requests in Session and in a role cookie; Page_Load rebuilds _id and _filterName on
 * every request before any event handler runs, and BuildGrid rebinds the grid from those fields
 * and the dropdowns. Deleting takes two steps: DeleteItems stores the chosen ids and login names
 * in Session and opens the confirmation dialog, and btnConfirm_Click later deletes what those
 * Session entries hold.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Drawing;
using System.Text;

using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;

namespace VelraVio
{
public partial class PartnerUserList : spCommonPage
{
    /// <summary>
    /// How many login names the delete confirmation lists by name; any further checked rows are
    /// summed up in one overflow line.
    /// </summary>
    public const int MaxItemsDeleteMessage = 3;

    private string _filterName = String.Empty;
    private string _filterUserRole = String.Empty;
    /// <summary>
    /// Partner whose users are listed; -1 until Page_Load fills it from the session partner or the
    /// saved FilterPartnerId.
    /// </summary>
    private int _id = -1;
    /// <summary>
    /// Starts as "0", the value the comparator handler treats as selecting no name filter.
    /// </summary>
    private string _partnerUserComparator = (0).ToString();

    protected void Page_Load(object sender, EventArgs e)
    {
        CheckSession(GetType().Name);

        Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleUsers_aspx");

        SetCurrentTab(NavigationTabs.m_PartnerUserTab);

        AdminRoleEnum userAdminRole = SyleLioUserRoleUtility.GetAdminRole ( m_ospSession.CurrentUser );

        lblPageHeader.Text = GetSystemMessage("GEN_LabelUsers");

        // Only root, super and server admins keep the New link; every other role has it hidden.
        if ( userAdminRole != AdminRoleEnum.RootAdmin && 
             userAdminRole != AdminRoleEnum.SuperAdmin && 
             userAdminRole != AdminRoleEnum.ServerAdmin )
        {
            hplNew.Visible = false;
        }

        //
        // only server admin can create root admins
        //
        if ( userAdminRole == AdminRoleEnum.ServerAdmin )
        {
            hplNew.Visible = true; 
        }

        hplNew.Text = GetSystemMessage("GEN_LabelNew");

        lblUserFilter.Text = GetSystemMessage("frmTitlePartnerUsers_aspxLabelFilterUsers");
        lblPageSize.Text = GetSystemMessage("GEN_PageSize");
        lblRoleFilter.Text = GetSystemMessage("frmTitlePartnerUsers_aspxLabelFilterUserRole");
        lblVIPFilter.Text = GetSystemMessage("frmTitlePartnerUsers_aspxLabelFilterVIP");
        hplDeleteSelected.Text = GetSystemMessage("GEN_DeleteSelected");

        // The role filter survives across visits in a cookie; without one, the user-defined role
        // is the default, written as its plain numeric value.
        if (Request.Cookies["UserRoleFilter"] != null)
        {
            _filterUserRole = Request.Cookies["UserRoleFilter"].Value;
        }
        else
        {
            _filterUserRole = ( ( int ) AdminRoleEnum.UserDefined ).ToString("D");
        }

        if ( !IsPostBack )
        {
            // The saved FilterPartnerId, if any, overrides the session's own partner, so a partner
            // picked here or on another page stays selected.
            _id = m_ospSession.PartnerId;

            // Partner id 
            if (Session["FilterPartnerId"] != null)
            {
                _id = (int)Session["FilterPartnerId"];
            }

            if ( Session["PartnerFilterUserName"] != null )
            {
                tbxUserFilter.Text = ( String ) Session["PartnerFilterUserName"];
                _filterName = tbxUserFilter.Text;
            }

            if ( SyleLioUserRoleUtility.IsUserSuperAdmin ( m_ospSession.CurrentUser ) )
            {
                lblClient.Text = GetSystemMessage("GEN_LabelPartner");

                LoadPartners();
            }
            else
            {
                trAdmin.Visible = false;
            }

            //
            // load roles 
            //

            ddlRoleFilter.PopulatePartnerUserRole (userAdminRole, _filterUserRole);

            if ( Session["PartnerFilterUserNameCmp"] != null )
            {
                _partnerUserComparator = ( String ) Session["PartnerFilterUserNameCmp"];
            }

            ddlFilterComparator.PopulateQueryFilterComparator (_partnerUserComparator);

            // Shows or hides the name text box to match the restored comparator before the first
            // grid build.
            UpdateComparatorTextBox(_partnerUserComparator);

            //
            // help desk roles only get the view grid action
            //

            if ( userAdminRole == AdminRoleEnum.HelpDeskAdmin ||
                 userAdminRole == AdminRoleEnum.HelpDeskUser )
            {
                // Help desk roles only get the view icon, so the action column is narrowed.
                Grid1.Columns[1].Width = 50;
                Grid1.Columns[1].DataFormat = utilities.eo.GridActionUtil.BuildGridIconAction (utilities.eo.GridActionUtil.VIEW_GRID_ACTION, "{0}");
            }
            else
            {
                Grid1.Columns[1].Width = 60;
                Grid1.Columns[1].DataFormat = utilities.eo.GridActionUtil.BuildGridIconAction (utilities.eo.GridActionUtil.EDIT_DELETE_GRID_ACTIONS, "{0}");
            }

            //
            // Add checkbox all to the column 
            //
                        
            Grid1.Columns[0].HeaderText = "<input type=\"checkbox\" onclick=\"check_all();\" />";
            Grid1.Columns[1].HeaderText = GetSystemMessage("GEN_LabelGridAction");
            Grid1.Columns[2].HeaderText = String.Empty;
            Grid1.Columns[3].HeaderText = GetSystemMessage("GEN_LabelName");
            Grid1.Columns[4].HeaderText = GetSystemMessage("GEN_LabelLoginName");
            Grid1.Columns[5].HeaderText = GetSystemMessage("GEN_LabelStatus");
            Grid1.Columns[6].HeaderText = GetSystemMessage("GEN_LabelDisabledDate");

            Grid1.Columns[6].DataFormat = m_ospSession.DateTimeGridColumnDataFormat;
            // Column 7 stays hidden but is still read by DeleteItems to check a row's VIP status.
            Grid1.Columns[7].Visible = false;

            BuildGrid( -1 );
        }
        else
        {
            // Page fields are not kept between requests, so on postback the partner and name
            // filter are rebuilt from Session before any handler uses them.
            _id = Session["FilterPartnerId"] != null ? (int)Session["FilterPartnerId"] : m_ospSession.PartnerId;
            _filterName = (String)Session["PartnerFilterUserName"];
        }
    }


    protected void btnConfirm_Click(object sender, EventArgs e)
    {
        String sMsg;

        // The id and login-name lists were put in Session by DeleteItems when the dialog was
        // opened; _id passes the partner being shown.
        if (WebUtil.DeleteItems(DeleteDialogItemEnum.User, _id, (ArrayList)Session["DeletePartnerUserId"], (ArrayList)Session["DeleteDeviceAudit"], false, out sMsg, this))
        {
            //
            // create a toast with the success 
            //

            AddToastSuccessMessage(Page, GetType(), GetSystemMessage("UsersDeletedSuccessfully"));
        }
        else
        {
            AddToastErrorMessage(Page, GetType(), " " + GetSystemMessage("UsersDeleteFailed") + " Error=" + sMsg);            
        }
        
        // Rebuilds whether or not the delete worked, so the grid reflects what is left.
        BuildGrid(-1);
    }

    protected void btnFilterUsers_Click(object sender, ImageClickEventArgs e)
    {
        ViewState["FilterUserName"] = tbxUserFilter.Text;
        // BuildGrid saves this name to Session unless the comparator is none, in which case it
        // blanks the name instead.
        _filterName = tbxUserFilter.Text;

        BuildGrid(-1);
    }

    protected void chkboxVIPFilter_CheckedChanged(object sender, EventArgs e)
    {
        BuildGrid(-1);
    }

    protected void ddlClient_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Changing partner saves the choice and reloads the grid for that partner.
        _id = ddlClient.SelectedValue.ToInt32();

        //
        // save selection so other pages can assume correct partner
        //

        Session["FilterPartnerId"] = _id;

        BuildGrid(-1);
    }
    
    protected void ddlFilterComparator_SelectedIndexChanged(object sender, EventArgs e)
    {
        UpdateComparatorTextBox(ddlFilterComparator.SelectedValue);

        //
        // if selected none, then clear grid
        //

        if (ddlFilterComparator.SelectedValue.Equals("0"))
        {
            BuildGrid( -1 );
        }
    }

    protected void ddlFilterRole_SelectedIndexChanged(object sender, EventArgs e)
    {
        _filterUserRole = ddlRoleFilter.SelectedValue;

        //
        // Only need to clear if not null
        //

        if (Request.Cookies["UserRoleFilter"] != null)
        {
            // Updating the request cookie keeps the new value visible for the rest of this
            // request, while the response cookie sends it back to the browser for later loads.
            Request.Cookies["UserRoleFilter"].Value = _filterUserRole;
        }

        Response.Cookies["UserRoleFilter"].Value = _filterUserRole;

        //
        // clear other filters 
        //

        Session["PartnerFilterUserName"] = null;
        // Changing role drops the saved name filter and comparator so the new role list is not
        // narrowed by an old search.
        Session["PartnerFilterUserNameCmp"] = null;

        ddlFilterComparator.SelectedValue = ( 0 ).ToString();

        UpdateComparatorTextBox( ddlFilterComparator.SelectedValue );

        BuildGrid( -1 );
    }

    protected void ddlPageSize_SelectedIndexChanged(object sender, EventArgs e)
    {
        // A result of -1 falls back to 20 rows; the size is saved for the user before the grid is
        // built with it.
        Int32 pageSize = ddlPageSize.SelectedValue.ConvertIdToInt32();
        pageSize = pageSize != -1 ? pageSize : 20;

        UserUiSettings.SaveUserPageSize( Response, pageSize.ToString() );

        BuildGrid(pageSize);
    }

    protected void hplDeleteSelected_Click(object sender, EventArgs e)
    {
        DeleteItems();
    }

    protected void scriptEvent_Command(object sender, System.Web.UI.WebControls.CommandEventArgs e)
    {        
        //
        // get passed in parameter
        //
        int iValue = e.CommandArgument.ToString().ToInt32();

        // Saving the grid page lets BuildGrid return to the same page after the user comes back
        // from the detail pages or from a delete.
        Session["PartnerUsersCurrentPage"] = Grid1.CurrentPage;

        // New and Edit share the editable detail page; for New the argument sent by the client is
        // passed in the same way.
        if (e.CommandName.Equals("Edit", StringComparison.OrdinalIgnoreCase) || 
            e.CommandName.Equals("New", StringComparison.OrdinalIgnoreCase))
        {
            Session["FilterPartnerUserId"] = iValue;

            //
            // pass in session the PartnerUser id
            //

            Response.Redirect("partneruserdetail.aspx", true);
        }
        else if (e.CommandName.Equals("View", StringComparison.OrdinalIgnoreCase))
        {
            Session["FilterPartnerUserId"] = iValue;

            Response.Redirect("partneruserdetailreadonly.aspx", true);
        }
        else if ((e.CommandName.Equals("Delete")))
        {
            // An id of 0 names no user, so nothing happens.
            if ( iValue == 0 )
            {
                return;
            }

            DeleteItems( iValue );
        }
    }

    /// <summary>
    /// Loads the grid from the database for the current partner, name, role, comparator and VIP
    /// filters; inPageSize of -1 means use the user's saved page size, any other value is used
    /// directly.
    /// </summary>
    private void BuildGrid(int inPageSize)
    {
        Connection db = new Connection();

        try
        {
            if (db.Connect(false))
            {
                db.OpenConnection();

                int maxRecords = WebUtil.GetMaxRecordCount();

                int totalReturned = 0;               

                String queryComparatorText = ddlFilterComparator.SelectedValue;
            
                // Enum.Parse accepts the dropdown value as a name or a numeric string; an unknown
                // value throws and is shown through the catch below.
                FilterQueryComparatorsEnum queryComparator = (FilterQueryComparatorsEnum)FilterQueryComparatorsEnum.Parse(typeof(FilterQueryComparatorsEnum), queryComparatorText);

                Int32 pageSizeLength = inPageSize == -1 ? UserUiSettings.GetUserPageSize( Request ) : inPageSize;

                WebUtil.SetPagerSize(Grid1, pageSizeLength, 17);

                ddlPageSize.PopulateGridPageSizeLength(pageSizeLength.ToString());

                // With no comparator, the name filter is cleared on screen, in the field and in
                // Session, so the query uses an empty name.
                if (queryComparator == FilterQueryComparatorsEnum.None)
                {
                    tbxUserFilter.Text = String.Empty;
                    _filterName = String.Empty;

                    Session["PartnerFilterUserName"] = string.Empty;
                }
                else
                {
                    Session["PartnerFilterUserName"] = _filterName;
                }

                // The role field is taken from the dropdown each time, so the grid always uses the
                // role shown on screen.
                _filterUserRole = ddlRoleFilter.SelectedValue;

                DataSet dsPartner =  WebUtil.BuildPartnerUserGridEx ( db, 
                                                                      _id,
                                                                      _filterName,
                                                                      _filterUserRole,
                                                                      SyleLioUserRoleUtility.GetAdminRole ( m_ospSession.CurrentUser ), 
                                                                      maxRecords, 
                                                                      queryComparator,
                                                                      this,
                                                                      chkboxVIPFilter.Checked );

                Grid1.DataSource = dsPartner.Tables[0];
                Grid1.DataBind();

                totalReturned = dsPartner.Tables[0].Rows.Count;

                //
                // error if max display exceed
                // 

                if (maxRecords != 0 && totalReturned >= maxRecords)
                {
                    DisplayFormErrorMsg(GetSystemMessage("frmTitleAudit_aspxMsgMaxItemDisplayed").Replace("%1", maxRecords.ToString()), Color.Yellow, phErrorMsgBoxLocal);
                }

                // Stored as the numeric comparator value so Page_Load can restore the dropdown on
                // the next visit.
                Session["PartnerFilterUserNameCmp"] = ( ( Int32 ) queryComparator ).ToString();

                //
                // make sure current page is not greater than what was displayed in the grid. For example:
                // If user on page 2 of 2 and goes into detail to delete that one item, when we return, current
                // page will still be 2 but there is actually only 1 page to display. GridControl will display
                // a blank grid in this case.
                //

                if (Session["PartnerUsersCurrentPage"] == null)
                {
                    // Do nothing
                }
                else
                {
                    // The saved page is used once and then cleared, so later rebuilds start from
                    // the grid's own page.
                    Grid1.CurrentPage = (Int32)Session["PartnerUsersCurrentPage"];

                    WebUtil.AdjustSavedPageSize(Grid1);

                    Session["PartnerUsersCurrentPage"] = null;
                }
            }
            else
            {
                DisplayFormErrorMsg(db.GetLastError(), Color.Red, phErrorMsgBoxLocal);
            }
        }
        catch (Exception e)
        {
            DisplayFormErrorMsg(e.Message, Color.Red, phErrorMsgBoxLocal);
        }
        finally
        {
            // Runs on every path, including a failed connect or an exception.
            db.CloseConnection();
        }
    }
    
    /// <summary>
    /// 
    /// </summary>
    /// <param name="partnerUserId"></param>
    private void DeleteItems(int? partnerUserId = null)
    {
        // Nothing checked and no single id given means there is nothing to confirm.
        if (Grid1.CheckedItems.Length == 0 && !partnerUserId.HasValue)
        {
            DisplayFormErrorMsg(GetSystemMessage("frmTitleAudit_aspxMsgNoItemsChecked"), Color.Red, phErrorMsgBoxLocal);
            return;
        }

        
        var userId = new ArrayList();
        var userLoginName = new ArrayList();

        var msg = new StringBuilder(GetSystemMessage("DeleteConfirmationMessage").Replace("%1", "users")).Append("<br/><br/>");
        var displayCount = -1;
        var checkCount = Grid1.CheckedItems.Length;        
        var adminRole = SyleLioUserRoleUtility.GetAdminRole(m_ospSession.CurrentUser);

        foreach (EO.Web.GridItem item in Grid1.CheckedItems)
        {
            // A row's own delete icon names the one user to delete; the checked rows are left out.
            if (partnerUserId.HasValue)
            {
                break;
            }

            //
            // help desk admin and user not allow to delete any VIP users
            //

            if (adminRole == AdminRoleEnum.HelpDeskAdmin ||
                adminRole == AdminRoleEnum.HelpDeskUser)
            {
                // Reads the first character of the hidden VIP column as a number; if it does not
                // parse, the value is 0.
                int.TryParse(item.Cells[7].Value.ToString().Substring(0, 1), out var isVIP);

                if (isVIP == (int)VIPGroupStatusEnum.ClassOne ||
                    isVIP == (int)VIPGroupStatusEnum.ClassTwo)
                {
                    // The message replaces the list, the confirm button is hidden and the dialog
                    // opens with only the refusal, so nothing is stored for deletion.
                    msg = new StringBuilder(GetSystemMessage("HelpDeskUserDeleteErrorMessage"));

                    btnConfirm.Visible = false;

                    lblMessage.Text = msg.ToString();

                    Dialog1.InitialState = EO.Web.DialogState.Open;

                    return;
                }
            }

            // displayCount starts at -1, so the first row counts as 0.
            displayCount++;

            userId.Add(item.Key.ToInt32());

            userLoginName.Add(item.Cells[4].Value);

            //
            // don't append any items past max value
            //

            if (displayCount < MaxItemsDeleteMessage)
            {
                msg.Append(HttpUtility.HtmlEncode(Convert.ToString(item.Cells[4].Value))).Append("<br/>");
            }
            else if (displayCount == MaxItemsDeleteMessage)
            {
                msg.Append(GetSystemMessage("ConfirmationOverflowMessage")).Append("<br/>").Replace("%1", (checkCount - displayCount).ToString());
            }
        }

        //
        // a user was selected: only that user, whether or not rows are checked. 
        //

        if (userId.Count == 0 && partnerUserId != null)
        {
            // Searches the current grid rows only to get the login name; the id is added even if
            // no row matches.
            foreach (EO.Web.GridItem item in Grid1.Items)
            {                
                if ( partnerUserId == item.Key.ToInt32() )
                {
                    msg.Append(HttpUtility.HtmlEncode(Convert.ToString(item.Cells[4].Value))).Append("<br/>");
                    
                    userLoginName.Add(item.Cells[4].Value);

                    break;
                }
            }

            userId.Add(partnerUserId);
        }

        if (userId.Count == 0)
        {
            msg = new StringBuilder(GetSystemMessage("DeleteNoItemsSelected").Replace("%1", "users"));
        }

        // Shown again because the VIP branch above may have hidden it on an earlier request.
        btnConfirm.Visible = true;

        // If your own id is in the list, an error is shown and neither Session nor the dialog is
        // updated.
        if (userId.Contains(m_ospSession.CurrentUser.Id))
        {
            DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUsers_aspxMsgCannotDeleteYourself"), Color.Red, phErrorMsgBoxLocal);

            return;
        }

        Session["PartnerUsersCurrentPage"] = Grid1.CurrentPage;
        // btnConfirm_Click reads these two lists to perform the delete after the user confirms.
        Session["DeletePartnerUserId"] = userId;
        Session["DeleteDeviceAudit"] = userLoginName;

        lblMessage.Text = msg.ToString();

        Dialog1.InitialState = EO.Web.DialogState.Open;
    }

    /// <summary>
    /// Fills the partner dropdown with _id preselected; called only for super admins on the first
    /// load.
    /// </summary>
    private void LoadPartners()
    {
        // Connect to the db and load the partners.
        Connection db = new Connection();

        try
        {
            if (db.Connect(false))
            {
                db.OpenConnection();

                SyleLioControlUtility.PopulatePartner(db, ddlClient, _id, false);
            }
            else
            {
                DisplayFormErrorMsg(db.GetLastError(), Color.Red, phErrorMsgBoxLocal);
            }
        }
        catch (Exception e)
        {
            DisplayFormErrorMsg(e.Message, Color.Red, phErrorMsgBoxLocal);
        }
        finally
        {
            db.CloseConnection();
        }
    }

    /// <summary>
    /// The name text box and filter button appear only when a comparator other than none is chosen.
    /// </summary>
    private void UpdateComparatorTextBox(String partnerUserComparator)
    {
        Int32 index = partnerUserComparator.ConvertIdToInt32();

        tbxUserFilter.Visible = index != ( int ) FilterQueryComparatorsEnum.None;

        btnFilterUsers.Visible = index != ( int ) FilterQueryComparatorsEnum.None;
    }
}
}
