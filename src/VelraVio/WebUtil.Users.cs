using System;
using System.Collections.Specialized;
using System.Data;
using System.Web;
using System.Web.UI.WebControls;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Utility;

namespace VelraVio
{
    // The grids and lists of the portal's user, group and user-import pages.
    public static partial class WebUtil
    {
        /// <summary>
        /// A tenant's users for the user list and its CSV export (table 0): Id, FullName and Login
        /// Name (HTML-encoded), RoleName, Status, AdjustedDisabledDate, Admin Privilege, Last
        /// Login Date, Created Date, VIP. filterUserRole: an AdminRoleEnum number (UserDefined or
        /// none: every role); filterName with comparator: the login name; vipOnly: VIP users only.
        /// Only a super administrator sees super administrators. At most maxRecords rows (0: all).
        /// </summary>
        public static DataSet BuildPartnerUserGridEx(Connection conn, int partnerId, string filterName, string filterUserRole, AdminRoleEnum currentAdminRole,
            int maxRecords, FilterQueryComparatorsEnum comparator, spCommonPage page, bool vipOnly = false)
        {
            // the tenant's users, by login name
            string sql = "SELECT [Id], TRIM(CONCAT(COALESCE([First Name],''), ' ', COALESCE([Last Name],''))) AS [FullName], [Login Name], [Admin Privilege], " +
                         "[Disabled Date] AS [AdjustedDisabledDate], [Last Login Date], [Created Date], [VIP] FROM [PartnerUser] WHERE [Partner Id]=@p0";

            // the login-name filter the comparator asks for
            string pattern = ComparatorValue(comparator, filterName ?? string.Empty);
            if (comparator != FilterQueryComparatorsEnum.None)
            {
                sql += " AND [Login Name] " + string.Format(ComparatorSql(comparator), 1);
            }

            // the role filter and what the viewer may see
            string rolePrivilege = RolePrivilegeFilter(filterUserRole);
            if (rolePrivilege != null)
            {
                sql += " AND COALESCE([Admin Privilege],'N')=@p2";
            }
            if (currentAdminRole != AdminRoleEnum.SuperAdmin)
            {
                sql += " AND COALESCE([Admin Privilege],'N')<>'S'";
            }
            if (vipOnly)
            {
                sql += " AND [VIP]>0";
            }
            sql += " ORDER BY [Login Name]";
            if (maxRecords > 0)
            {
                sql += " LIMIT " + maxRecords;
            }

            DataTable users = conn.Select(sql, partnerId, pattern, rolePrivilege);

            // the shown columns: role and status texts, names encoded for HTML
            users.Columns.Add("RoleName", typeof(string));
            users.Columns.Add("Status", typeof(string));
            foreach (DataRow row in users.Rows)
            {
                row["FullName"] = HttpUtility.HtmlEncode(Convert.ToString(row["FullName"]));
                row["Login Name"] = HttpUtility.HtmlEncode(Convert.ToString(row["Login Name"]));
                row["RoleName"] = RoleName(Convert.ToString(row["Admin Privilege"]));
                row["Status"] = row["AdjustedDisabledDate"] == DBNull.Value ? "Enabled" : "Disabled";
            }

            return AsDataSet(users);
        }

        /// <summary>A tenant's groups (table 0): Id, Group Name, Description, UserCount.</summary>
        public static DataSet BuildPartnerGroupsGridEx(Connection conn, int partnerId)
        {
            // each group with its number of members
            return AsDataSet(conn.Select(
                "SELECT g.[Id], g.[Group Name], g.[Description], (SELECT COUNT(*) FROM [PartnerGroupsUser] m WHERE m.[Group Id]=g.[Id]) AS [UserCount] " +
                "FROM [PartnerGroups] g WHERE g.[Partner Id]=@p0 ORDER BY g.[Group Name]", partnerId));
        }

        /// <summary>
        /// A tenant's users for a group's member grid (table 0): Id, Member (1 when in the group),
        /// Login Name, FullName, Status; filtered by login name (comparator), with onlyMembers
        /// the group's members only, at most maxRecords rows (0: all).
        /// </summary>
        public static DataSet BuildPartnerGroupsUsersGridEx(Connection conn, int partnerId, int groupId, string userFilter, int maxRecords,
            FilterQueryComparatorsEnum comparator, bool onlyMembers)
        {
            // the tenant's users, each marked when it is in the group
            string sql = "SELECT u.[Id], CASE WHEN EXISTS (SELECT 1 FROM [PartnerGroupsUser] m WHERE m.[Group Id]=@p1 AND m.[Partner User Id]=u.[Id]) THEN 1 ELSE 0 END AS [Member], " +
                         "u.[Login Name], TRIM(CONCAT(COALESCE(u.[First Name],''), ' ', COALESCE(u.[Last Name],''))) AS [FullName], " +
                         "CASE WHEN u.[Disabled Date] IS NULL THEN 'Enabled' ELSE 'Disabled' END AS [Status] FROM [PartnerUser] u WHERE u.[Partner Id]=@p0";

            // the login-name filter the comparator asks for
            string pattern = ComparatorValue(comparator, userFilter ?? string.Empty);
            if (comparator != FilterQueryComparatorsEnum.None)
            {
                sql += " AND u.[Login Name] " + string.Format(ComparatorSql(comparator), 2);
            }
            if (onlyMembers)
            {
                sql += " AND EXISTS (SELECT 1 FROM [PartnerGroupsUser] m WHERE m.[Group Id]=@p1 AND m.[Partner User Id]=u.[Id])";
            }
            sql += " ORDER BY u.[Login Name]";
            if (maxRecords > 0)
            {
                sql += " LIMIT " + maxRecords;
            }

            return AsDataSet(conn.Select(sql, partnerId, groupId, pattern));
        }

        /// <summary>A tenant's groups for a user's group grid (table 0): Id, Member (1 when the user is in it), Group Name, Description.</summary>
        public static DataSet BuildPartnerUserGroupsGridEx(Connection conn, int partnerId, int partnerUserId)
        {
            // every group of the tenant, each marked when the user is in it
            return AsDataSet(conn.Select(
                "SELECT g.[Id], CASE WHEN EXISTS (SELECT 1 FROM [PartnerGroupsUser] m WHERE m.[Group Id]=g.[Id] AND m.[Partner User Id]=@p1) THEN 1 ELSE 0 END AS [Member], " +
                "g.[Group Name], g.[Description] FROM [PartnerGroups] g WHERE g.[Partner Id]=@p0 ORDER BY g.[Group Name]", partnerId, partnerUserId));
        }

        /// <summary>
        /// Fills the user import's LDAP filter helper: first all users of the organizational unit
        /// (ou, dc; no change to the filter), then one item a directory group (its distinguished
        /// name) whose value is the filter of the group's members.
        /// </summary>
        public static void PopulateAdImportList(DropDownList list, StringCollection groups, string organizationalUnit, string domainComponents)
        {
            // the "all users" entry keeps the typed filter
            list.Items.Clear();
            list.Items.Add(new ListItem("All users (" + organizationalUnit + "," + domainComponents + ")", string.Empty));

            // one entry a group: the users whose memberOf names it
            foreach (string group in groups)
            {
                list.Items.Add(new ListItem(group, "(&(objectCategory=person)(objectClass=user)(memberOf=" + group + "))"));
            }
            list.SelectedIndex = 0;
        }

        /// <summary>The [Admin Privilege] code of a role filter value (an AdminRoleEnum number); null: every role.</summary>
        private static string RolePrivilegeFilter(string filterUserRole)
        {
            // the role the number names, if any
            int roleNumber;
            if (!int.TryParse(filterUserRole, out roleNumber) || !Enum.IsDefined(typeof(AdminRoleEnum), roleNumber))
            {
                return null;
            }
            AdminRoleEnum role = (AdminRoleEnum)roleNumber;
            if (role == AdminRoleEnum.UserDefined || role == AdminRoleEnum.Unknown)
            {
                return null;
            }
            return SyleLioClassLib.SyleLioUserRoleUtility.ConvertAdminRoleToAdminPriv(role);
        }

        /// <summary>The role label of an [Admin Privilege] code.</summary>
        private static string RoleName(string adminPrivilege)
        {
            // the codes the user list shows
            switch (adminPrivilege)
            {
                case "S":
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelSuperAdministratorRole");
                case "Y":
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelAdministratorRole");
                case "1":
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelUserManagerRole");
                case "2":
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelHelpDeskPlusRole");
                case "3":
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelHelpDeskRole");
                default:
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelNoAdministratorRole");
            }
        }
    }
}
