using System;
using System.Data;

namespace SyleLioClassLib.Database
{
    /// <summary>Reads and writes a tenant's user groups ([PartnerGroups]).</summary>
    public class InterfacePartnerGroups : InterfaceBase
    {
        /// <summary>The group with this id, or null (GetLastError tells why when the query failed).</summary>
        public TablePartnerGroups GetPartnerGroups(Connection conn, int groupId)
        {
            try
            {
                // read the row and fill the row object
                LastError = string.Empty;
                DataTable table = conn.Select("SELECT * FROM [PartnerGroups] WHERE [Id]=@p0", groupId);
                if (table.Rows.Count == 0)
                {
                    LastError = "Group " + groupId + " not found";
                    return null;
                }
                return RowMapper.Map<TablePartnerGroups>(table.Rows[0]);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return null;
            }
        }

        /// <summary>The tenant's groups (columns Id, Group Name, Description ...) ordered by name; null on error.</summary>
        public DataSet GetPartnerGroupsList(Connection conn, int partnerId)
        {
            try
            {
                // one table of the tenant's groups
                LastError = string.Empty;
                DataSet dataSet = new DataSet();
                dataSet.Tables.Add(conn.Select("SELECT * FROM [PartnerGroups] WHERE [Partner Id]=@p0 ORDER BY [Group Name]", partnerId));
                return dataSet;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return null;
            }
        }

        /// <summary>The tenant's group of this name (exact match), or null.</summary>
        public TablePartnerGroups FindGroupByGroupName(Connection conn, int partnerId, string groupName)
        {
            try
            {
                // look the name up within the tenant
                LastError = string.Empty;
                DataTable table = conn.Select("SELECT * FROM [PartnerGroups] WHERE [Partner Id]=@p0 AND [Group Name]=@p1", partnerId, groupName);
                return RowMapper.First<TablePartnerGroups>(table);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return null;
            }
        }

        /// <summary>True when the tenant already has a group of this name (or the lookup failed).</summary>
        public bool IsGroupNameInUse(Connection conn, int partnerId, string groupName)
        {
            try
            {
                // count the tenant's groups of this name
                LastError = string.Empty;
                object count = conn.Scalar("SELECT COUNT(*) FROM [PartnerGroups] WHERE [Partner Id]=@p0 AND [Group Name]=@p1", partnerId, groupName);
                return Convert.ToInt32(count) > 0;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return true;
            }
        }

        /// <summary>Adds the group and sets its new Id.</summary>
        public bool InsertPartnerGroups(Connection conn, TablePartnerGroups partnerGroups)
        {
            try
            {
                // insert the row and keep its identity
                LastError = string.Empty;
                partnerGroups.Id = conn.Insert(
                    "INSERT INTO [PartnerGroups] ([Partner Id],[Group Name],[Group Parent Id],[Description],[AD Group Name],[AD Group Filter],[Privileges]) " +
                    "VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6)",
                    partnerGroups.PartnerId, partnerGroups.GroupName, partnerGroups.GroupParentId, partnerGroups.Description,
                    partnerGroups.ADGroupName, partnerGroups.ADGroupFilter, partnerGroups.Privileges);
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        /// <summary>Saves the group's name, description and directory group (its tenant stays).</summary>
        public bool UpdatePartnerGroups(Connection conn, TablePartnerGroups partnerGroups)
        {
            try
            {
                // write the editable columns of the row
                LastError = string.Empty;
                conn.Execute(
                    "UPDATE [PartnerGroups] SET [Group Name]=@p0,[Group Parent Id]=@p1,[Description]=@p2,[AD Group Name]=@p3,[AD Group Filter]=@p4,[Privileges]=@p5 WHERE [Id]=@p6",
                    partnerGroups.GroupName, partnerGroups.GroupParentId, partnerGroups.Description, partnerGroups.ADGroupName,
                    partnerGroups.ADGroupFilter, partnerGroups.Privileges, partnerGroups.Id);
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        /// <summary>Deletes the groups and their memberships; partnerId -1 (super admin) deletes them in any tenant.</summary>
        public bool DeletePartnerGroups(Connection conn, int partnerId, int[] groupIds)
        {
            try
            {
                // each group goes with its memberships
                LastError = string.Empty;
                foreach (int groupId in groupIds)
                {
                    conn.Execute("DELETE FROM [PartnerGroupsUser] WHERE [Group Id]=@p0 AND (@p1 = -1 OR [Partner Id]=@p1)", groupId, partnerId);
                    conn.Execute("DELETE FROM [PartnerGroups] WHERE [Id]=@p0 AND (@p1 = -1 OR [Partner Id]=@p1)", groupId, partnerId);
                }
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }
    }
}
