/*
 * Code-behind for a page that adds or edits a partner group and chooses which partner users belong
 * to it. The first load takes the partner, group id and user filter from session state, fills the
 * form with SetDataFields and the user grid with BuildGroupUserGrid. Later postbacks restore the
 * group id from view state and the partner from session. Saving runs GetControls to validate the
 * form, inserts or updates the group, applies the grid's checkboxes through UpdateUsers and writes
 * an audit record. Each helper that has no connection passed in opens its own Connection and
 * closes it in a finally block.
 */
namespace VelraVio
{
  using System;
  using System.Collections;
  using System.Data;
  using System.Web;
  using System.Web.Security;
  using System.Web.UI;
  using System.Web.UI.HtmlControls;
  using System.Web.UI.WebControls;
  using System.Web.UI.WebControls.WebParts;
  using SyleLioClassLib;
  using SyleLioClassLib.Constants;
  using SyleLioClassLib.Database;
  using SyleLioClassLib.Enums;
  using SyleLioClassLib.Extensions;
  using SyleLioClassLib.Utility;

  public partial class GroupDetail : spCommonPage
  {
    #region Values
    /// <summary>
    /// Group being edited; -1 means a new group that is not yet saved, which switches the page to
    /// its Add texts and disables member-only filtering.
    /// </summary>
    private int _id = -1;
    private int _partnerId = -1;
    private string _assignedUser = string.Empty;
    /// <summary>
    /// Default comparator for the assigned-user filter, stored as the numeric enum value in string
    /// form so it can be compared with the drop-down's SelectedValue.
    /// </summary>
    private string _assignedUserGroupCmp = ( (int)FilterQueryComparatorsEnum.None ).ToString();
    #endregion

    #region Accessor
    /// <summary>
    /// Current group id, or -1 while the page is adding a new group.
    /// </summary>
    public int Id
    {
      get { return _id; }
    }
    #endregion

    #region Methods
    /// <summary>
    /// The session and view state written on the first load are read back on every postback, so the
    /// casts in the postback branch need the first-load branch to have run first.
    /// </summary>
    protected void Page_Load( object sender, EventArgs e )
    {
      CheckSession( GetType().Name, SyleLioUserRoleUtility.GetAdminRoleApplicationOwnerList() );
      if( IsPostBack == false )
      {
        // Ordinary users are fixed to their own session partner; a super administrator works on
        // the partner chosen in the FilterPartnerId session value, or stays at -1 if none is set.
        if( SyleLioUserRoleUtility.IsUserSuperAdmin( m_ospSession.CurrentUser ) == false )
        {
          _partnerId = m_ospSession.PartnerId;
        }
        else // Is super administrator
        {
          if( Session[ "FilterPartnerId" ] != null )
          {
            _partnerId = (int)Session[ "FilterPartnerId" ];
          }
        }

        // Only the session value sets _id here; when an Id query value is present, the stored
        // group filter is cleared instead.
        if( Request.QueryString[ "Id" ] == null )
        {
          if( Session[ "FilterGroupId" ] != null )
          {
            _id = (int)Session[ "FilterGroupId" ];
          }
        }
        else
        {
          Session[ "FilterGroupId" ] = null;
        }

        // The text filter is restored from session so it survives navigation. When it is missing,
        // the empty default is stored, so later reads find a string.
        if( Session[ "AssignedUser" ] != null )
        {
          _assignedUser = (string)Session[ "AssignedUser" ];
          tbxAssignedUser.Text = (string)Session[ "AssignedUser" ];
        }
        else
        {
          Session[ "AssignedUser" ] = _assignedUser;
        }

        if( Session[ "AssignedUserGroupCmp" ] != null )
        {
          _assignedUserGroupCmp = (string)Session[ "AssignedUserGroupCmp" ];
        }
        // Postbacks read the group id back from view state, and the partner id from session, at
        // the start of the else branch.
        ViewState[ "Id" ] = _id;
        Session[ "FilterPartnerId" ] = _partnerId;
        lblBatch_Total.Text = GetSystemMessage( "frmTitleGroupDetail_aspxLabelGroupTotal" );
        lblOnlyShowMembersOfThisGroup.Text = GetSystemMessage( "frmTitleGroupDetail_aspxLabelOnlyShowMembers" );
        lblGroupName.Text = GetSystemMessage( "frmTitleGroupDetail_aspxLabelGroupName" );
        lblDescription.Text = GetSystemMessage( "frmTitleGroupDetail_aspxLabelDescription" );
        lblActiveDirectoryGroup.Text = GetSystemMessage( "frmTitleGroupDetail_aspxLabelADGroupName" );
        lblAssignedUser.Text = GetSystemMessage( "frmTitleGroupDetail_aspxLabelFilterByUser" );

        // Hosted installs use a different label text key for the directory end point field.
        lblActiveDirectoryEndPoint.Text = GetSystemMessage( m_ospSession.HostedInstall == true ? "frmTitleGroupDetail_aspxLabelADAzureEndPoint" : "frmTitleGroupDetail_aspxLabelADEndPoint" );
        btnActionClose.Text = GetSystemMessage( "GEN_ButtonClose" );
        btnAdSync.Text = GetSystemMessage( "GEN_ButtonAdSync" );

        // The comparator must be selected before the grid is built, because BuildGroupUserGrid
        // parses ddlUserFilterComparator.SelectedValue.
        ddlUserFilterComparator.PopulateQueryFilterComparator( _assignedUserGroupCmp );
        UpdateComparatorAssignedTextBox( _assignedUserGroupCmp );
        SetDataFields( _id );
        // The first column header is raw HTML: a checkbox whose click calls the page script
        // check_all_apps.
        GridApps.Columns[ 0 ].HeaderText = @"<input type=""checkbox"" id=""header_checkbox"" onclick=""check_all_apps();"" />";
        GridApps.Columns[ 1 ].HeaderText = GetSystemMessage( "GEN_LabelLoginName" );
        GridApps.Columns[ 2 ].HeaderText = GetSystemMessage( "GEN_LabelName" );
        GridApps.Columns[ 3 ].HeaderText = GetSystemMessage( "GEN_LabelStatus" );
        BuildGroupUserGrid();
      }
      else
      {
        // Restores the values saved on the first load. The assigned-user text is read from the
        // posted text box and written back to session so the next first load shows it again.
        _id = (int)ViewState[ "Id" ];
        _partnerId = (int)Session[ "FilterPartnerId" ];
        lblGroupName.ForeColor = System.Drawing.Color.Black;
        _assignedUser = tbxAssignedUser.Text;
        Session[ "AssignedUser" ] = _assignedUser;
      }
      // The tab marker follows the new or update state: -1 selects the new-group tab.
      SetCurrentTab( NavigationTabs.m_PartnerUserTab, _id == -1 ? NavigationTabs.m_GroupTabNew : NavigationTabs.m_GroupTabUpdate );
      SetPageTitle();
    }

    /// <summary>
    /// Saves the form. An existing id loads the stored group and updates it; -1 inserts a new one.
    /// Both paths then apply the grid's membership choices and write an audit record that holds the
    /// database error text on failure.
    /// </summary>
    protected void btnAction_Click( object sender, EventArgs e )
    {
      Connection spConnection = new Connection();
      InterfacePartnerGroups spInterfacePartnerGroups = new InterfacePartnerGroups();
      TablePartnerGroups partnerGroups = new TablePartnerGroups();
      // Id from view state; on an update this object is replaced by the stored record before
      // GetControls copies the form into it.
      partnerGroups.Id = (int)ViewState[ "Id" ];

      try
      {
        // Create connections
        if( spConnection.Connect() == true )
        {
          // Open connections
          spConnection.OpenConnection();

          string comparatorValue = ddlUserFilterComparator.SelectedValue;
          // Enum.Parse throws if the selected value is not a member name or number of the enum;
          // the catch below shows the message.
          FilterQueryComparatorsEnum comparator = (FilterQueryComparatorsEnum)Enum.Parse( typeof( FilterQueryComparatorsEnum ), comparatorValue );

          if( _id != -1 )
          {
            partnerGroups = spInterfacePartnerGroups.GetPartnerGroups( spConnection, _id );
            if( partnerGroups == null )
            {
              AddToastErrorMessage( Page, GetType(), GetSystemMessage( "GroupUpdateFailed" ) );
            }
            else
            {
              // Captured before GetControls copies the form's name into the record, so the audit
              // text can show a rename.
              string oldGroupName = partnerGroups.GroupName;
              if( GetControls( partnerGroups ) == true )
              {
                bool bReturn = spInterfacePartnerGroups.UpdatePartnerGroups( spConnection, partnerGroups );
                if( bReturn == true )
                {
                  // A comparator other than None means the grid holds only filtered users, so
                  // UpdateUsers applies the checkboxes row by row instead of as one full list.
                  if( UpdateUsers( spConnection, comparator != FilterQueryComparatorsEnum.None ) == true )
                  {
                    // Display success message.
                    AddToastSuccessMessage( Page, GetType(), GetSystemMessage( "GroupUpdateSucceeded" ) );
                    BuildGroupUserGrid( spConnection );
                  }
                }
                else
                {
                  // Save failed.
                  AddToastErrorMessage( Page, GetType(), GetSystemMessage( "GroupUpdateFailed" ) );
                }

                // Ordinal comparison. Renaming "Sales" to "Sales EU" logs "Sales changed to Sales
                // EU"; an unchanged name logs just "Sales".
                if( oldGroupName.Equals( partnerGroups.GroupName ) == true  )
                {
                  WriteModifiedObjectAuditRecord( spConnection, _partnerId, 
                                                  bReturn == true ? AuditResultCode.Success : AuditResultCode.DatabaseError,
                                                  bReturn == true ? AuditSeverity.Information : AuditSeverity.Error,
                                                  AuditObjectType.Group, AuditObjectAction.Update,
                                                  oldGroupName , bReturn == true ? string.Empty : spInterfacePartnerGroups.GetLastError() );
                }
                else
                {
                  WriteModifiedObjectAuditRecord( spConnection, _partnerId, 
                                                  bReturn == true ? AuditResultCode.Success : AuditResultCode.DatabaseError,
                                                  bReturn == true ? AuditSeverity.Information : AuditSeverity.Error,
                                                  AuditObjectType.Group, AuditObjectAction.Update,
                                                  $"{oldGroupName} changed to {partnerGroups.GroupName}", bReturn == true ? string.Empty : spInterfacePartnerGroups.GetLastError() );
                }
              }
            }
          }
          else // _id == -1
          {
            if( GetControls( partnerGroups ) == true )
            {
              bool bReturn = spInterfacePartnerGroups.InsertPartnerGroups( spConnection, partnerGroups );
              if( bReturn == true )
              {
                // The id is read back from the record after the insert, so the member rows, the
                // grid and the view state below use the new group.
                _id = partnerGroups.Id;

                if( UpdateUsers( spConnection, comparator != FilterQueryComparatorsEnum.None ) == true )
                {
                  // Display success message.
                  AddToastSuccessMessage( Page, GetType(), GetSystemMessage( "GroupAddSucceeded" ) );
                  SetControls( spConnection, partnerGroups );
                  BuildGroupUserGrid( spConnection );
                }
              }
              else
              {
                AddToastErrorMessage( Page, GetType(), GetSystemMessage( "GroupAddFailed" ) );
              }

              // The audit record is written whether the insert succeeded or not, but only when
              // validation passed.
              WriteModifiedObjectAuditRecord( spConnection, _partnerId, 
                                              bReturn == true ? AuditResultCode.Success : AuditResultCode.DatabaseError,
                                              bReturn == true ? AuditSeverity.Information : AuditSeverity.Error,
                                              AuditObjectType.Group, AuditObjectAction.Add,
                                              partnerGroups.GroupName.ToString(), bReturn == true ? string.Empty : spInterfacePartnerGroups.GetLastError() );
            }
          }
        }
        else
        {
          DisplayFormErrorMsg( spConnection.GetLastError(), System.Drawing.Color.Red, phErrorMsgBoxLocal );
        }
      }
      catch( Exception err )
      {
        DisplayFormErrorMsg( err.Message, System.Drawing.Color.Red, phErrorMsgBoxLocal );
      }
      finally
      {
        spConnection.CloseConnection();
      }
      // Stores the id, which is new after an insert, so following postbacks treat the page as an
      // update; then the title and fields are refreshed.
      ViewState[ "Id" ] = _id;
      SetPageTitle();
      SetDataFields( _id );
    }

    protected void btnAction_Close( object sender, EventArgs e )
    {
      // endResponse false lets the current request finish instead of ending it at once.
      Response.Redirect( @"groups.aspx", false );
    }

    protected void btnAdSync_Click( object sender, EventArgs e )
    {
    }

    protected void btnFindUser_Click( object sender, System.Web.UI.ImageClickEventArgs e )
    {
      // Build the grid of users.
      BuildGroupUserGrid();
    }

    protected void chkOnlyShowMembers_CheckedChanged( object sender, EventArgs e )
    {
      // Force a rebuild of the grid
      BuildGroupUserGrid();
    }

    protected void ddlUserFilterComparator_SelectedIndexChanged( object sender, EventArgs e )
    {
      UpdateComparatorAssignedTextBox( ddlUserFilterComparator.SelectedValue );
      // Force a rebuild of the grid
      BuildGroupUserGrid();
    }

    protected void hplNew_Click( object sender, EventArgs e )
    {
      // The device filters and the group id are cleared before reloading this page.
      Session[ "FilterDeviceId" ] = -1;
      Session[ "FilterDevicePartnerUserId" ] = -1;
      Session[ "FilterGroupId" ] = -1;

      // endResponse true ends processing of this request right after the redirect.
      Response.Redirect( @"groupdetail.aspx", true );
    }

    protected void scriptEvent_Command( object sender, CommandEventArgs e )
    {
    }
    #endregion
    #region Private
    /// <summary>
    /// Wrapper that opens and closes its own connection for event handlers that have none.
    /// </summary>
    private void BuildGroupUserGrid()
    {
      Connection spConnection = new Connection();
      try
      {
        // Create connections
        if( spConnection.Connect() == true )
        {
          // Open connections
          spConnection.OpenConnection();

          BuildGroupUserGrid( spConnection );
        }
        else
        {
          DisplayFormErrorMsg( spConnection.GetLastError(), System.Drawing.Color.Red, phErrorMsgBoxLocal );
        }
      }
      catch( Exception err )
      {
        DisplayFormErrorMsg( err.Message, System.Drawing.Color.Red, phErrorMsgBoxLocal );
      }
      finally
      {
        spConnection.CloseConnection();
      }
    }

    /// <summary>
    /// Reads the comparator each time, so a change in the drop-down takes effect on the next
    /// rebuild.
    /// </summary>
    private void BuildGroupUserGrid( Connection conn )
    {
      try
      {
        int max = WebUtil.GetMaxRecordCount();
        int recordCount = 0;

        // Check for a filter clear
        string comparatorValue = ddlUserFilterComparator.SelectedValue;
        FilterQueryComparatorsEnum comparator = (FilterQueryComparatorsEnum)Enum.Parse( typeof( FilterQueryComparatorsEnum ), comparatorValue );

        // Choosing None clears the text filter in the box, the field and session, so no stale
        // filter is restored later.
        if( comparator == FilterQueryComparatorsEnum.None )
        {
          tbxAssignedUser.Text = string.Empty;
          _assignedUser = string.Empty;
          Session[ "AssignedUser" ] = string.Empty;
        }

        DataSet ds = new DataSet();
        // For a new group (-1) the only-members checkbox is ignored and false is passed, since the
        // group has no members yet.
        ds = WebUtil.BuildPartnerGroupsUsersGridEx( conn, _partnerId, _id, _assignedUser, max, comparator, _id == -1 ? false : chkOnlyShowMembers.Checked );
        GridApps.DataSource = ds.Tables[ 0 ];
        GridApps.DataBind();

        // A max of 0 skips the warning; otherwise %1 in the message becomes the limit, e.g. "500".
        if( max != 0 )
        {
          if( recordCount >= max )
          {
            DisplayFormErrorMsg( GetSystemMessage( "frmTitleAudit_aspxMsgMaxItemDisplayed" ).Replace( "%1", max.ToString() ), System.Drawing.Color.Yellow, phErrorMsgBoxLocal );
          }
        }
        Session[ "AssignedUserCmp" ] = ((int)comparator).ToString();
      }
      catch( Exception err )
      {
        DisplayFormErrorMsg( err.Message, System.Drawing.Color.Red, phErrorMsgBoxLocal );
      }
    }

    /// <summary>
    /// Validates the form and copies it into the given record. Returns false, with the group name
    /// label in red and a message shown, when the name is empty or belongs to another group.
    /// </summary>
    private bool GetControls( TablePartnerGroups partnerGroups )
    {
      // The name is trimmed for this check, so a name of only spaces is rejected.
      if( tbxGroupName.Text.Trim().IsNullOrEmpty() == true )
      {
        lblGroupName.ForeColor = System.Drawing.Color.Red;
        DisplayFormErrorMsg( GetSystemMessage( "frmTitleGroupDetailUpdate_aspxMsgGroupInvalid" ), System.Drawing.Color.Red, phErrorMsgBoxLocal );
        return false;
      }

      // A name already in use is allowed only on an update when it still equals the group's stored
      // name. The directory group and end point are copied from the form on every path.
      if( IsGroupNameInUse() == true )
      {
        if( _id == -1 )
        {
          lblGroupName.ForeColor = System.Drawing.Color.Red;
          DisplayFormErrorMsg( GetSystemMessage( "frmTitleGroupDetailUpdate_aspxMsgGroupAlreadyUsed" ).Replace( "%1", tbxGroupName.Text ), System.Drawing.Color.Red, phErrorMsgBoxLocal );
          return false;
        }

        string currentGroupName = GetCurrentGroupName();
        // An empty result means the lookup failed and GetCurrentGroupName has already shown its
        // own message.
        if( currentGroupName.IsNullOrEmpty() == true )
        {
          return false;
        }

        // Case-sensitive: if the name is reported in use and the stored name is "Sales", typing
        // "sales" on an update is rejected.
        if( tbxGroupName.Text.Equals( currentGroupName ) == false )
        {
          lblGroupName.ForeColor = System.Drawing.Color.Red;
          DisplayFormErrorMsg( GetSystemMessage( "frmTitleGroupDetailUpdate_aspxMsgGroupAlreadyUsed" ).Replace( "%1", tbxGroupName.Text ), System.Drawing.Color.Red, phErrorMsgBoxLocal );
          return false;
        }
      }

      // Only a new group takes the page's partner; an update keeps the partner of the loaded
      // record.
      if( _id == -1 )
      {
        partnerGroups.PartnerId = _partnerId;
      }

      partnerGroups.Description = tbxDescriptionData.Text;
      partnerGroups.GroupName = tbxGroupName.Text;
      partnerGroups.ADGroupName = tbxActiveDirectoryGroup.Text;
      partnerGroups.ADGroupFilter = tbxActiveDirectoryEndPoint.Text;
      return true;
    }

    /// <summary>
    /// Reloads the stored name of group _id on a separate connection; returns an empty string when
    /// the connection fails, the group is missing or an exception is thrown.
    /// </summary>
    protected string GetCurrentGroupName()
    {
      Connection spConnection = new Connection();
      InterfacePartnerGroups spInterfacePartnerGroups = new InterfacePartnerGroups();
      string currentGroupname = string.Empty;

      try
      {
        // Create connections
        if( spConnection.Connect() == true )
        {
          // Open connections
          spConnection.OpenConnection();

          TablePartnerGroups partnerGroups = spInterfacePartnerGroups.GetPartnerGroups( spConnection, _id );
          if( partnerGroups != null )
          {
            currentGroupname = partnerGroups.GroupName;
          }
          else
          {
            lblGroupName.ForeColor = System.Drawing.Color.Red;
            DisplayFormErrorMsg( "Group does not exist", System.Drawing.Color.Red, phErrorMsgBoxLocal );
          }
        }
        else
        {
          DisplayFormErrorMsg( spConnection.GetLastError(), System.Drawing.Color.Red, phErrorMsgBoxLocal );
        }
      }
      catch( Exception err )
      {
        DisplayFormErrorMsg( err.Message, System.Drawing.Color.Red, phErrorMsgBoxLocal );
      }
      finally
      {
        spConnection.CloseConnection();
      }
      return currentGroupname;
    }

    /// <summary>
    /// Returns false only when the check completes and finds the name unused; a failed connection
    /// or an exception shows a message and returns true, so GetControls treats the name as taken.
    /// </summary>
    private bool IsGroupNameInUse()
    {
      Connection spConnection = new Connection();
      InterfacePartnerGroups spInterfacePartnerGroups = new InterfacePartnerGroups();
      try
      {
        if( spConnection.Connect() == true )
        {
          // Open connections
          spConnection.OpenConnection();

          if( spInterfacePartnerGroups.IsGroupNameInUse( spConnection, _partnerId, tbxGroupName.Text ) == false )
          {
            return false;
          }
        }
        else
        {
          DisplayFormErrorMsg( spConnection.GetLastError(), System.Drawing.Color.Red, phErrorMsgBoxLocal );
        }
      }
      catch( Exception err )
      {
        DisplayFormErrorMsg( err.Message, System.Drawing.Color.Red, phErrorMsgBoxLocal );
      }
      finally
      {
        spConnection.CloseConnection();
      }
      return true;
    }

    /// <summary>
    /// Fills the form from a stored group. For a new group it only disables the only-members
    /// checkbox and returns.
    /// </summary>
    private void SetControls( Connection conn, TablePartnerGroups partnerGroups )
    {
      chkOnlyShowMembers.Enabled = !( _id == -1 );  // Disable for new groups

      if( _id == -1 )
      {
        return;
      }

      InterfacePartnerGroupsUsers interfacePartnerGroupsUsers = new InterfacePartnerGroupsUsers();
      tbxBatch_TotalData.Text = interfacePartnerGroupsUsers.GetUserCountByGroupId( conn, _id ).ToString();

      // Empty stored values for description and both directory fields leave the text boxes as they
      // are; the group name is always overwritten.
      if( partnerGroups.Description.IsNullOrEmpty() == false )
      {
        tbxDescriptionData.Text = partnerGroups.Description.ToString();
      }

      tbxGroupName.Text = partnerGroups.GroupName;

      if( partnerGroups.ADGroupName.IsNullOrEmpty() == false )
      {
        tbxActiveDirectoryGroup.Text = partnerGroups.ADGroupName;
      }

      if( partnerGroups.ADGroupFilter.IsNullOrEmpty() == false )
      {
        tbxActiveDirectoryEndPoint.Text = partnerGroups.ADGroupFilter;
      }
    }

    /// <summary>
    /// Opens a connection, loads the group when an id is given, and passes it to SetControls. For
    /// -1 an empty record is passed, which SetControls ignores after disabling the checkbox.
    /// </summary>
    private void SetDataFields( int groupId )
    {
      Connection spConnection = new Connection();
      InterfacePartnerGroups spInterfacePartnerGroups = new InterfacePartnerGroups();
      TablePartnerGroups partnerGroups = new TablePartnerGroups();

      try
      {
        // Create connections
        if( spConnection.Connect() == true )
        {
          // Open connections
          spConnection.OpenConnection();

          if( groupId != -1 )
          {
            partnerGroups = spInterfacePartnerGroups.GetPartnerGroups( spConnection, groupId );
            if( partnerGroups != null )
            {
              SetControls( spConnection, partnerGroups );
            }
            else
            {
              DisplayFormErrorMsg( spInterfacePartnerGroups.GetLastError(), System.Drawing.Color.Red, phErrorMsgBoxLocal );
            }
          }
          else
          {
            SetControls( spConnection, partnerGroups );
          }
        }
        else
        {
          DisplayFormErrorMsg( spConnection.GetLastError(), System.Drawing.Color.Red, phErrorMsgBoxLocal );
        }
      }
      catch( Exception err )
      {
        DisplayFormErrorMsg( err.Message, System.Drawing.Color.Red, phErrorMsgBoxLocal );
      }
      finally
      {
        spConnection.CloseConnection();
      }
    }

    private void SetPageTitle()
    {
      lblGroupHeaderDevice.Text = GetSystemMessage( "frmTitleGroupDetailUpdate_aspxLabelMemebersOfThisgroup");
      hplNewGroup.Text = GetSystemMessage( "GEN_ButtonNew" );
      btlClose.Text = GetSystemMessage( "GEN_ButtonClose" );

      // The id decides whether the page shows Add or Update titles and buttons, and hides the New
      // link while a group is being added.
      if( _id != -1 )
      {
        Title = GetSystemMessage( "frmTitlePrefix" ) + @" :: " + GetSystemMessage( "frmTitleGroupDetailUpdate_aspx" );
        lblPageHeader.Text = GetSystemMessage( "frmTitleGroupDetailUpdate_aspx" );
        btnAction.Text = GetSystemMessage( "GEN_ButtonUpdate" );
        btlSave.Text = GetSystemMessage( "GEN_ButtonUpdate" );

        hplNewGroup.Visible = true;
      }
      else
      {
        Title = GetSystemMessage( "frmTitlePrefix" ) + @" :: " + GetSystemMessage( "frmTitleGroupDetailAdd_aspx" );
        lblPageHeader.Text = GetSystemMessage( "frmTitleGroupDetailAdd_aspx" );
        btnAction.Text = GetSystemMessage( "GEN_ButtonAdd" );
        btlSave.Text = GetSystemMessage( "GEN_ButtonAdd" );

        hplNewGroup.Visible = false;
      }
    }

    /// <summary>
    /// Shows the text box and find button for any comparator other than None; the value is
    /// converted to an integer first.
    /// </summary>
    private void UpdateComparatorAssignedTextBox( string comparator )
    {
      int comparatorValue = StringExtensions.ConvertIdToInt32( comparator );
      tbxAssignedUser.Visible = comparatorValue != 0;     // 0 is 'None'
      btnFindUser.Visible = (int)comparatorValue != 0;     // 0 is 'None'
    }

    /// <summary>
    /// Applies the checkboxes to group membership and returns false on the first failure, after
    /// showing the error.
    /// </summary>
    private bool UpdateUsers( Connection conn, bool filterOn )
    {
      ArrayList arUserId = new ArrayList();
      bool bReturn = true;
      InterfacePartnerGroupsUsers interfacePartnerGroupsUsers = new InterfacePartnerGroupsUsers();

      // Unfiltered, the grid lists every user, so the keys of all checked rows are sent in one
      // call.
      if( filterOn == false )
      {
        foreach( EO.Web.GridItem gridItem in GridApps.CheckedItems )
        {
          arUserId.Add( StringExtensions.ConvertIdToInt32( gridItem.Key.ToString() ) );
        }
        bReturn = interfacePartnerGroupsUsers.UpdateAllPartnerGroupsUsers( conn, _partnerId, _id, arUserId );
        if( bReturn == false )
        {
          DisplayFormErrorMsg( interfacePartnerGroupsUsers.GetLastError(), System.Drawing.Color.Red, phErrorMsgBoxLocal );
        }
      }
      else
      {
        // Filtered, only the rows shown are processed, inside one transaction: a checked row with
        // no record is inserted, an unchecked row with a record is deleted, and other rows are
        // left alone.
        conn.SqlTransactionRequest( TransactionTypeEnum.Begin, 1 );
        for( int i = 0; i < GridApps.Items.Count; i++ )
        {
          int partnerUserId = StringExtensions.ConvertIdToInt32( GridApps.Items[ i ].Key.ToString() );
          // Looks up the existing membership for this user so checked rows are not inserted twice.
          TablePartnerGroupsUser p4u = interfacePartnerGroupsUsers.GetPartnerUserGroupByGroupIdByPartnerUserId( conn, _partnerId, _id, partnerUserId );

          // Column 0 holds the checkbox, and its cell value is cast directly to bool.
          if( (bool)GridApps.Items[ i ].Cells[ 0 ].Value == true )
          {
            if( p4u == null )
            {
              p4u = new TablePartnerGroupsUser
              {
                GroupId = _id,
                PartnerId = _partnerId,
                PartnerUserId = partnerUserId
              };

              // does not exist so insert
              bReturn = interfacePartnerGroupsUsers.InsertPartnerGroupsUsers( conn, p4u );
              if( bReturn == false )
              {
                conn.SqlTransactionRequest( TransactionTypeEnum.Rollback, 1 );
                DisplayFormErrorMsg( interfacePartnerGroupsUsers.GetLastError(), System.Drawing.Color.Red, phErrorMsgBoxLocal );
                break;
              }
            }
          }
          else if( p4u != null ) // Record exists but is unchecked. Needs to be deleted.
          {
            bReturn = interfacePartnerGroupsUsers.DeletePartnerGroups( conn, p4u );
            if( bReturn == false )
            {
              conn.SqlTransactionRequest( TransactionTypeEnum.Rollback, 1 );
              DisplayFormErrorMsg( interfacePartnerGroupsUsers.GetLastError(), System.Drawing.Color.Red, phErrorMsgBoxLocal );
              break;
            }
          }
        }
        // A failed insert or delete rolls back and stops the loop, so commit is requested only
        // when every change succeeded.
        if( bReturn == true )
        {
          conn.SqlTransactionRequest( TransactionTypeEnum.Commit, 1 );
        }
      }
      return bReturn;
    }
    #endregion
  }
}
