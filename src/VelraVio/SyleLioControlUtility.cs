/*
 * Fills web list controls from the database: a tenant's batches, the partner list, and user
 * display names for an autocomplete box. The two populate methods query through an interface
 * object and throw its last error when the DataSet comes back null. They then add sentinel rows
 * (-1 for All, -2 for None) to the first table and bind a ListBox, or otherwise a DropDownList,
 * with a text column and the Id value column, then select the caller's id. The autocomplete method
 * builds its own SQL with a row cap, returns display names and hands back the raw DataSet through
 * an out parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Web.UI;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using System.Web.UI.WebControls;
using System.Data;


namespace VelraVio
{
    static public class SyleLioControlUtility
    {
        /// <summary>The tenant's batches after "All" (-1), the given one selected (the token list's filter).</summary>
        public static void PopulateBatch(Connection conn, Control dropDownList, int partnerId, int selectedBatchId)
        {
            // Shows the All entry and hides None; selectedBatchId travels as the deviceId
            // parameter and is matched against item values.
            PopulateBatch(conn, dropDownList, partnerId, selectedBatchId, true, false);
        }

        /// <summary>
        /// Queries batches newest first, limited to one partner unless partnerId is -1, adds a
        /// display column and the sentinel rows, then binds. None goes to index 0 and All is
        /// appended after the batches, so with both flags set the list reads None, batches, All.
        /// </summary>
        public static void PopulateBatch(Connection conn, Control dropDownList, int partnerId, int deviceId, bool showAllOption,  bool showNone)
        {
            InterfaceBatch ifcBatch = new InterfaceBatch();
            string filter;

            if (partnerId != -1)
            {
                filter = String.Format("SELECT [Id], [Created On], [Description] FROM [Batch] WHERE [Partner Id] = {0} ORDER BY [Created On] DESC ", partnerId);
            }
            else
            {
                filter = "SELECT [Id], [Created On], [Description] FROM [Batch] ORDER BY [Created On] DESC ";
            }


            DataSet ds = ifcBatch.GetBatchList(conn, filter);

            // A null DataSet is how the interface reports failure; its last error becomes the
            // exception message.
            if (ds == null)
            {
                throw new Exception(ifcBatch.GetLastError());
            }
           
           // The added column holds the display text "<created on> - <description>" and is what
           // DataTextField binds to.
           ds.Tables[0].Columns.Add("FormatedDisplay");

           foreach (DataRow dr in ds.Tables[0].Rows)
            {
                dr.BeginEdit();
                dr["FormatedDisplay"] = String.Format("{0} - {1}", dr["Created On"], dr["Description"]);
                // AcceptChanges ends the edit begun above and marks the row unchanged, committing
                // the computed value row by row.
                dr.AcceptChanges();
            }

           DataRow inserted;
            
            
            // A new row belongs to the table only once it is added, so when the flag is off this
            // row is simply dropped.
            inserted = ds.Tables[0].NewRow(); 
            if (showAllOption)
            {
               inserted["Id"] = "-1";
               inserted["FormatedDisplay"] = "All";
               ds.Tables[0].Rows.Add(inserted);
            }

           inserted = ds.Tables[0].NewRow();
           if (showNone)
           {
               inserted["Id"] = "-2";
               inserted["FormatedDisplay"] = "None";
               ds.Tables[0].Rows.InsertAt(inserted,0);
           }



            if (dropDownList != null)
            {

                ListBox listBox = dropDownList as ListBox;

                if (listBox != null)
                {
                    ListBox listbox = listBox;
                    listbox.Items.Clear();
                    listbox.DataSource = ds.Tables[0];
                    listbox.DataTextField = "FormatedDisplay";
                    listbox.DataValueField = "Id";
                    listbox.DataBind();

                    // Selects the first item whose value equals deviceId as text and stops; with
                    // no match, the selection stays as binding left it.
                    for (int row = 0; row < listbox.Items.Count; row++)
                    {
                        if (listbox.Items[row].Value == deviceId.ToString())
                        {
                            listbox.SelectedIndex = row;
                            return;
                        }
                    }
                }
                else
                {
                    // A control that is not a ListBox must be a DropDownList; any other type fails
                    // this cast with InvalidCastException.
                    DropDownList ddlBox = (DropDownList)dropDownList;
                    ddlBox.Items.Clear();
                    ddlBox.DataSource = ds.Tables[0];
                    ddlBox.DataTextField = "FormatedDisplay";
                    ddlBox.DataValueField = "Id";
                    ddlBox.DataBind();

                    for (int row = 0; row < ddlBox.Items.Count; row++)
                    {
                        if (ddlBox.Items[row].Value == deviceId.ToString())
                        {
                            ddlBox.SelectedIndex = row;
                            return;
                        }
                    }   
                }
            }
        }

        public static void PopulatePartner(Connection conn, Control dropDownList, int partnerId, bool showNoneOption = false, bool includeAllItem = false)
        {
            InterfacePartner ifcPartner = new InterfacePartner();

            DataSet ds = ifcPartner.GetPartnerList(conn, null);

            if (ds == null)
            {
                throw new Exception(ifcPartner.GetLastError());
            }

            // None (-2) is appended after the partner rows, unlike the batch list, where it leads.
            if (showNoneOption)
            {
                DataRow inserted = ds.Tables[0].NewRow();
                inserted["Id"] = "-2";
                inserted["Partner Name"] = "None";
                ds.Tables[0].Rows.Add(inserted);
            }

            // "All" (-1) heads the list of a filter over every tenant
            if (includeAllItem)
            {
                DataRow all = ds.Tables[0].NewRow();
                all["Id"] = "-1";
                all["Partner Name"] = "All";
                ds.Tables[0].Rows.InsertAt(all, 0);
            }

            if (dropDownList != null)
            {
                ListBox listBox = dropDownList as ListBox;

                if (listBox != null)
                {
                    ListBox listbox = listBox;
                    listbox.Items.Clear();
                    listbox.DataSource = ds.Tables[0];
                    listbox.DataTextField = "Partner Name";
                    listbox.DataValueField = "Id";
                    listbox.DataBind();

                    // Setting SelectedValue to a value that is not among the bound items throws
                    // ArgumentOutOfRangeException, so partnerId must be a listed Id or a sentinel
                    // the flags added.
                    listbox.SelectedValue = partnerId.ToString();
                }
                else
                {
                    DropDownList ddlBox = (DropDownList)dropDownList;
                    ddlBox.Items.Clear();
                    ddlBox.DataSource = ds.Tables[0];
                    ddlBox.DataTextField = "Partner Name";
                    ddlBox.DataValueField = "Id";
                    ddlBox.DataBind();
                    ddlBox.SelectedValue = partnerId.ToString();
                }
            }
        }


        /// <summary>
        /// Returns display names for an autocomplete box and, through ds, the DataSet the query
        /// produced, which is null when the query failed.
        /// </summary>
        public static List<String> PopulatePartnerUserAutoComplete(Connection conn, int partnerId, string partnerUserFilter, int userToDisplay, 
            string notAssignedLiternal, out DataSet ds, bool excludeSuperAdmins = false)
        {
            InterfacePartnerUser ifcPartnerUser = new InterfacePartnerUser();
            List<String> newValue = new List<string>();
           
            StringBuilder filter = new StringBuilder();
           
            filter.Append("SELECT");
            // Keeps the row count within 1..100 and turns anything else into 20: 0 -> 20, 150 ->
            // 20, 50 stays 50. A value of 1 switches to the single-row mode below.
            if (userToDisplay < 1 || userToDisplay > 100)
            {
                userToDisplay = 20;
            }
            filter.Append(String.Format(" TOP({0}) ", userToDisplay));

            // Name is the login alone, or the login followed by whichever of first and last name
            // exist in parentheses, e.g. <login> (<first> <last>) or <login> (<last>); the result
            // list reads this column.
            filter.Append(" Id, [Login Name], (case when ([First Name] IS NULL AND [Last Name] IS NULL) then  [Login Name] ");
            filter.Append("when ([First Name] IS NULL AND [Last Name] IS NOT NULL) then  [Login Name] + ' (' + [Last Name] + ')' ");
            filter.Append("when ([First Name] IS NOT NULL AND [Last Name] IS NULL) then  [Login Name] + ' (' + [First Name] + ')' ");
            filter.Append(String.Format("when ([First Name] IS NOT NULL AND [Last Name] IS NOT NULL) then [Login Name] + ' (' +  [First Name] + ' ' + [Last Name]  + ')'  end) AS Name " +
                " from PartnerUser WHERE [Partner Id] = {0}", partnerId));

            if (excludeSuperAdmins)
            {
                filter.Append(" AND [Admin Privilege] <> 'S' AND ([Super Admin Privilege] IS NULL OR [Super Admin Privilege] <> 'Y')");
            }

            if (!partnerUserFilter.IsNullOrEmpty())
            {
                if (!partnerUserFilter.IsValidSqlString())
                {
                    throw new Exception("Invalid Filter");
                }
                else
                {
                    // With one row requested, the filter is appended as a ready SQL condition.
                    // Otherwise it is search text: quotes are doubled and it is matched as a
                    // substring of login, first name, last name or email.
                    if (userToDisplay == 1)
                    {
                        filter.Append(" AND " + partnerUserFilter);
                    }
                    else
                    {
                        string likeFilter = partnerUserFilter.Replace("'", "''");
                        filter.Append(" AND ([Login Name] LIKE '%" + likeFilter + "%' OR [First Name] LIKE ");
                        filter.Append("'%" + likeFilter + "%' OR [Last Name]  LIKE '%" + likeFilter + "%' OR [Email] LIKE ");
                        filter.Append("'%" + likeFilter + "%'  )");
                        // Ordering by Name happens only on this search path.
                        filter.Append(" ORDER BY NAME ASC ");
                    }
                }
            }
            
            ds = ifcPartnerUser.GetPartnerUserList(conn, filter.ToString());
            // The not-assigned entry leads the list except in single-row mode.
            if (userToDisplay != 1)          
            {
                newValue.Add(notAssignedLiternal); 
            }

            if (ds != null)
            {
                for (int row = 0; row < ds.Tables[0].Rows.Count; row++)
                {
                    newValue.Add((string)ds.Tables[0].Rows[row]["Name"]);
                }
            }
            else if (userToDisplay != 1)
            {
                // When the query fails outside single-row mode, the literal is added again, so the
                // list holds it twice; in single-row mode a failure yields an empty list.
                newValue.Add(notAssignedLiternal);
            }

            return newValue;
        }
    }
}
