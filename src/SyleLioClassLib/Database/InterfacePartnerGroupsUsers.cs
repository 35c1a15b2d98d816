using System;
using System.Collections;
using System.Data;

namespace SyleLioClassLib.Database
{
    /// <summary>Reads and writes group memberships ([PartnerGroupsUser]).</summary>
    public class InterfacePartnerGroupsUsers : InterfaceBase
    {
        /// <summary>How many users the group has (0 when the count fails).</summary>
        public int GetUserCountByGroupId(Connection conn, int groupId)
        {
            try
            {
                // count the group's membership rows
                LastError = string.Empty;
                object count = conn.Scalar("SELECT COUNT(*) FROM [PartnerGroupsUser] WHERE [Group Id]=@p0", groupId);
                return Convert.ToInt32(count);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return 0;
            }
        }

        /// <summary>The user's membership of the group, or null when there is none.</summary>
        public TablePartnerGroupsUser GetPartnerUserGroupByGroupIdByPartnerUserId(Connection conn, int partnerId, int groupId, int partnerUserId)
        {
            try
            {
                // look the membership row up
                LastError = string.Empty;
                DataTable table = conn.Select(
                    "SELECT * FROM [PartnerGroupsUser] WHERE [Partner Id]=@p0 AND [Group Id]=@p1 AND [Partner User Id]=@p2",
                    partnerId, groupId, partnerUserId);
                return RowMapper.First<TablePartnerGroupsUser>(table);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return null;
            }
        }

        /// <summary>Adds the membership and sets its new Id.</summary>
        public bool InsertPartnerGroupsUsers(Connection conn, TablePartnerGroupsUser groupUser)
        {
            try
            {
                // insert the membership row
                LastError = string.Empty;
                groupUser.Id = conn.Insert(
                    "INSERT INTO [PartnerGroupsUser] ([Partner Id],[Group Id],[Partner User Id]) VALUES (@p0,@p1,@p2)",
                    groupUser.PartnerId, groupUser.GroupId, groupUser.PartnerUserId);
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        /// <summary>Removes the membership.</summary>
        public bool DeletePartnerGroups(Connection conn, TablePartnerGroupsUser groupUser)
        {
            try
            {
                // delete the membership row
                LastError = string.Empty;
                conn.Execute("DELETE FROM [PartnerGroupsUser] WHERE [Id]=@p0", groupUser.Id);
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        /// <summary>Makes the users of partnerUserIds (ints) the group's only members.</summary>
        public bool UpdateAllPartnerGroupsUsers(Connection conn, int partnerId, int groupId, ArrayList partnerUserIds)
        {
            try
            {
                // drop the group's memberships, then add one row a user
                LastError = string.Empty;
                conn.Execute("DELETE FROM [PartnerGroupsUser] WHERE [Partner Id]=@p0 AND [Group Id]=@p1", partnerId, groupId);
                foreach (object partnerUserId in partnerUserIds)
                {
                    conn.Execute("INSERT INTO [PartnerGroupsUser] ([Partner Id],[Group Id],[Partner User Id]) VALUES (@p0,@p1,@p2)",
                        partnerId, groupId, Convert.ToInt32(partnerUserId));
                }
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        /// <summary>Makes the groups of groupIds (ints) the user's only groups.</summary>
        public bool UpdateAllPartnerUserGroups(Connection conn, int partnerId, int partnerUserId, ArrayList groupIds)
        {
            try
            {
                // drop the user's memberships, then add one row a group
                LastError = string.Empty;
                conn.Execute("DELETE FROM [PartnerGroupsUser] WHERE [Partner Id]=@p0 AND [Partner User Id]=@p1", partnerId, partnerUserId);
                foreach (object groupId in groupIds)
                {
                    conn.Execute("INSERT INTO [PartnerGroupsUser] ([Partner Id],[Group Id],[Partner User Id]) VALUES (@p0,@p1,@p2)",
                        partnerId, Convert.ToInt32(groupId), partnerUserId);
                }
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        /// <summary>The names of the user's groups (column "Group Name"), by name; null when the query fails.</summary>
        public DataSet GetPartnerUserGroupNamesList(Connection conn, int partnerId, int partnerUserId)
        {
            return Try(() =>
            {
                // the groups of the user's membership rows
                DataSet dataSet = new DataSet();
                dataSet.Tables.Add(conn.Select(
                    "SELECT g.[Group Name] FROM [PartnerGroups] g JOIN [PartnerGroupsUser] gu ON gu.[Group Id]=g.[Id] " +
                    "WHERE gu.[Partner Id]=@p0 AND gu.[Partner User Id]=@p1 ORDER BY g.[Group Name]", partnerId, partnerUserId));
                return dataSet;
            });
        }
    }
}
