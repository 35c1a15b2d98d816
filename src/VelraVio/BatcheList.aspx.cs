using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using EO.Web;

using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Enums;

using VelraVio.utilities.eo;
using SyleLioClassLib.Extensions;

namespace VelraVio
{
  public partial class BatcheList : spCommonPage
  {
    /// <summary>
    /// Up to this many checked batches are listed by name in the delete confirmation. Any further
    /// ones are summarised by one overflow line.
    /// </summary>
    public const int MaxItemsDeleteMessage = 10;

    /// <summary>
    /// -1 means no partner has been chosen yet. It holds until the session filter or the admin's
    /// own partner replaces it.
    /// </summary>
    private Int32 _partnerId = -1;

    protected void Page_Load(object sender, EventArgs e)
    {

      CheckSession(this.GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());

      Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleBatches_aspx");

      IsSuperAdmin = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser);

      // Update the nav tabs
      SetCurrentTab(NavigationTabs.m_DeviceTab, NavigationTabs.m_BatchTabNew);

      // Page Initialization
      if (!IsPostBack)
      {
        lblPageHeader.Text = GetSystemMessage("GEN_LabelBatches");
        hplDeleteSelected.Text = GetSystemMessage("GEN_DeleteSelected");


        // If there is a partner ID set, get it from the session
        if (Session["FilterPartnerId"] != null) {
          _partnerId = (int)Session["FilterPartnerId"];
        }

        // If not a super admin, then query only users belonging to that admins partner id
        if (IsSuperAdmin == false)
        {
          // A non super admin is always pinned to their own partner, whatever the session filter
          // holds.
          _partnerId = m_ospSession.PartnerId;
        }  
        else
        {
          if (Session["FilterPartnerId"] != null)
          {
            _partnerId = (int)Session["FilterPartnerId"];
          }

        }
        
        if (IsSuperAdmin)
        {
          lblClient.Text = GetSystemMessage("GEN_LabelPartner");
          // Only a super admin gets the partner drop-down. Its selection is what writes
          // "FilterPartnerId" to the session.
          LoadPartners();
        }
        
        // Grid Setup
        Grid1.Columns[0].HeaderText = "<input type=\"checkbox\" onclick=\"check_all();\" />";
        Grid1.Columns[1].DataFormat = GridActionUtil.BuildGridIconAction(GridActionUtil.EDIT_DELETE_GRID_ACTIONS, "{0}");
        Grid1.Columns[1].HeaderText = GetSystemMessage("GEN_LabelGridAction");  //"Action";
        Grid1.Columns[2].HeaderText = GetSystemMessage("GEN_LabelDescription");
        Grid1.Columns[3].HeaderText = GetSystemMessage("GEN_LabelBatchCount");

        Grid1.Columns[4].HeaderText = GetSystemMessage("GEN_LabelCreatedOn");
        Grid1.Columns[5].HeaderText = GetSystemMessage("GEN_LabelLastUpdated");

        // for date/time columns
        Grid1.Columns[4].DataFormat = this.m_ospSession.DateTimeGridColumnDataFormat;
        Grid1.Columns[5].DataFormat = this.m_ospSession.DateTimeGridColumnDataFormat;


        //this is where the last updated would go
        Grid1.Columns[6].HeaderText = GetSystemMessage("GEN_LabelLastUpdatedBy");

        BuildGrid();
      }
      else
      {
        // On postback a non super admin stays pinned to their own partner, as on the first load;
        // a super admin's partner comes from the session when it is set.
        if (IsSuperAdmin == false)
        {
          _partnerId = m_ospSession.PartnerId;
        }
        else if (Session["FilterPartnerId"] != null)
        {
          _partnerId = (int)Session["FilterPartnerId"];
        }
      }
    }

    protected void btnConfirm_Click(object sender, EventArgs e)
    {
      //
      // Delete the device batch
      //
      string strError;

      // These ids and titles were stored by DeleteItems when the dialog opened. Confirm acts on
      // that saved list and does not read the grid's current checks.
      ArrayList deletedBatchIds = (ArrayList)Session["DeletedBatchIds"];
      if (WebUtil.DeleteItems(DeleteDialogItemEnum.DevcieBatches, _partnerId, deletedBatchIds, (ArrayList)Session["DeleteDeviceAudit"], false, out strError, this))
      {
        AddToastSuccessMessage(Page, GetType(), GetSystemMessage("BatchDeleteSucceeded"));
      }
      else
      {
        AddToastErrorMessage(Page, GetType(), GetSystemMessage("BatchDeleteFailed"));
      }

      // The grid is rebuilt whether or not the delete succeeded, so it reflects what is left in
      // the store.
      BuildGrid();
    }


    protected void ddlClient_SelectedIndexChanged(object sender, EventArgs e)
    {
      _partnerId = ddlClient.SelectedValue.ToInt32();
      // The choice is kept in the session so later postbacks and return visits keep the same
      // partner.
      Session["FilterPartnerId"] = _partnerId;
      BuildGrid();
    }

    protected void hplDeleteSelected_Click(object sender, EventArgs e)
    {
      DeleteItems();
    }

    protected void scriptEvent_Command(object sender, CommandEventArgs e)
    {
      // The command argument carries the batch id. A "New" command leads to the detail page with
      // whatever id it carries.
      int iId = e.CommandArgument.ToString().ToInt32();

      // Save the page user is on for retrieval later.
      Session["BatchesCurrentPage"] = Grid1.CurrentPage;

      if (e.CommandName.Equals("Edit", StringComparison.OrdinalIgnoreCase) || e.CommandName.Equals("New", StringComparison.OrdinalIgnoreCase))
      {
        Session["FilterBatchId"] = iId;
        Response.Redirect("batchdetail.aspx", true);
      }
      else if (e.CommandName.Equals("Delete", StringComparison.OrdinalIgnoreCase))
      {
        // An id of 0 is not a stored batch, so a delete command for it is ignored.
        if (iId == 0)
        {
          return;
        }
        DeleteItems(iId);
      }

    }


    private void BuildGrid()
    {
      Connection conn = new Connection();

      try
      {
        if (conn.Connect(false))
        {
          conn.OpenConnection();
          bool isUserASuperAdmin = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser);
          // A non super admin's own partner is used here directly, so a stale _partnerId can never
          // widen the query.
          DataSet ds = WebUtil.BuildBatchGridEx(conn, isUserASuperAdmin == false ? m_ospSession.PartnerId : _partnerId, this);

          Grid1.DataSource = ds.Tables[0];
          Grid1.DataBind();

          //check to see if we have a previously saved page value
          if (Session["BatchesCurrentPage"] != null)
          {
            // The page saved before leaving for the detail page is restored once, then cleared so
            // later rebuilds start normally.
            Grid1.CurrentPage = (int)Session["BatchesCurrentPage"];
            WebUtil.AdjustSavedPageSize(Grid1);
            Session["BatchesCurrentPage"] = null;
          }


        }
        else
        {
          DisplayFormErrorMsg(conn.GetLastError(), Color.Red);
        }

      }
      catch (Exception ex)
      {
        DisplayFormErrorMsg(ex.Message, Color.Red);
      }
      finally
      {

        // The close runs even when Connect failed or an exception was raised.
        conn.CloseConnection();

      }
    }

    /// <summary>
    /// Deletes the a specific item or multiple items
    /// </summary>
    /// <param name="batchId">If a value is present, only a single item (the one with the value represented by the batchId) is deleted.
    /// If batchId is not present, multiple items are deleted based on checked value in the grid</param>
    private void DeleteItems(int? batchId = null)
    {
      //check for item(s) that are selected
      if (Grid1.CheckedItems.Length == 0 && !batchId.HasValue)
      {
        DisplayFormErrorMsg(GetSystemMessage("frmTitleAudit_aspxMsgNoItemsChecked"), Color.Red, phErrorMsgBoxLocal);
        return;
      }

      ArrayList alBatches = new ArrayList();
      ArrayList alDeleteDialogTitles = new ArrayList();


      StringBuilder sb = new StringBuilder(GetSystemMessage("DeleteConfirmationMessage").Replace("%1", "batches"))
        .Append("<br/><br/>");
      
      // Starts at -1 so the first item makes it 0. That way items 0 to 9 are listed and the
      // overflow line is added exactly at the eleventh.
      int counter = -1;
      int total = Grid1.CheckedItems.Length;


      //format the appropriate message depending on whether singular or multiple items are to be deleted
      foreach (GridItem item in Grid1.CheckedItems)
      {
        // A row's own delete icon names the one batch to delete; the checked rows are left out.
        if (batchId.HasValue)
        {
          break;
        }
        counter++;
        alBatches.Add(item.Key.ToInt32());
        alDeleteDialogTitles.Add(item.Cells[2].Value);

        if (counter < MaxItemsDeleteMessage)
        {
          sb.Append(HttpUtility.HtmlEncode($"{item.Cells[2].Value}-{item.Cells[4].Value}")).Append("<br/>");
        }
        else if (counter == MaxItemsDeleteMessage)
        {
          // Replace acts on the whole builder, so any "%1" still in the earlier text would also be
          // replaced. Example: 14 checked gives 14 - 10 = 4 in the overflow line.
          sb.Append(GetSystemMessage("ConfirmationOverflowMessage")).Append("<br/>").Replace("%1", (total-counter).ToString());
        }
      }

      // The single-row action deletes only its own row, whether or not other rows are checked.
      if (alBatches.Count == 0 && batchId.HasValue)
      {
        foreach (var item in Grid1.Items)
        {
          GridItem gitem = (GridItem)item;
          if (batchId == gitem.Key.ToInt32())
          {
            sb.Append(HttpUtility.HtmlEncode($"{gitem.Cells[2].Value}-{gitem.Cells[4].Value}")).Append("<br/>");
            alDeleteDialogTitles.Add(((GridItem)item).Cells[2].Value);
            break;
          }

        }
        // The id is added even when no visible grid row matches, so the dialog may show no name
        // for it.
        alBatches.Add(batchId);
        
      }

      Session["DeletedBatchIds"] = alBatches;
      Session["DeleteDeviceAudit"] = alDeleteDialogTitles;

      lblMessage.Text = sb.ToString();
      // The delete only happens when the user confirms in this dialog (btnConfirm_Click).
      Dialog1.InitialState = DialogState.Open;
 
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
          DisplayFormErrorMsg(conn.GetLastError(), Color.Red);
        }

      }
      catch (Exception ex)
      {
        DisplayFormErrorMsg(ex.Message, Color.Red);
      }
      finally
      {
        conn.CloseConnection();
      }
    }
  }
}
