using System;
using System.Data;

namespace SyleLioClassLib.Database
{
    /// <summary>Reads and writes a tenant's SSO roles ([PartnerSSORoles]).</summary>
    public class InterfacePartnerSsoRoles : InterfaceBase
    {
        /// <summary>The role of this id.</summary>
        public TablePartnerSSORoles FindPartnerSsoRolesById(Connection conn, int id)
        {
            return Try(() =>
            {
                // one row by its id
                DataTable rows = conn.Select("SELECT * FROM [PartnerSSORoles] WHERE [Id]=@p0", id);
                return RowMapper.First<TablePartnerSSORoles>(rows);
            });
        }

        /// <summary>The tenant's role of this name.</summary>
        public TablePartnerSSORoles GetPartnerSsoAppRolesByPartnerIdByRoleName(Connection conn, int partnerId, string roleName)
        {
            return Try(() =>
            {
                // the name is unique within a tenant
                DataTable rows = conn.Select("SELECT * FROM [PartnerSSORoles] WHERE [Partner Id]=@p0 AND [Name]=@p1", partnerId, roleName);
                return RowMapper.First<TablePartnerSSORoles>(rows);
            });
        }

        /// <summary>Adds a role; on success its new id is set on the object.</summary>
        public bool InsertPartnerSsoRoles(Connection conn, TablePartnerSSORoles role)
        {
            return Try(() =>
            {
                role.Id = conn.Insert("INSERT INTO [PartnerSSORoles] ([Partner Id],[Name],[Description]) VALUES (@p0,@p1,@p2)",
                    role.PartnerId, role.Name, role.Description);
                return true;
            });
        }

        /// <summary>Writes the role's name and description.</summary>
        public bool UpdatePartnerSsoRoles(Connection conn, TablePartnerSSORoles role)
        {
            return Try(() =>
            {
                conn.Execute("UPDATE [PartnerSSORoles] SET [Partner Id]=@p0,[Name]=@p1,[Description]=@p2 WHERE [Id]=@p3",
                    role.PartnerId, role.Name, role.Description, role.Id);
                return true;
            });
        }

        /// <summary>
        /// Deletes the roles of these ids with their users and policy links; a tenant id other
        /// than -1 limits the delete to that tenant's roles.
        /// </summary>
        public bool DeletePartnerSsoRoles(Connection conn, int partnerId, int[] ids)
        {
            return Try(() =>
            {
                foreach (int id in ids)
                {
                    // a role of another tenant is left alone
                    TablePartnerSSORoles role = FindPartnerSsoRolesById(conn, id);
                    if (role == null || (partnerId != -1 && role.PartnerId != partnerId))
                    {
                        continue;
                    }

                    // the role's users and policy links, then the role
                    conn.Execute("DELETE FROM [PartnerSSORolesUsers] WHERE [Role Id]=@p0", id);
                    conn.Execute("DELETE FROM [PartnerUserSSO] WHERE [Partner Id]=@p0 AND [Partner Group Id]=@p1", role.PartnerId, id);
                    conn.Execute("DELETE FROM [PartnerSSORoles] WHERE [Id]=@p0", id);
                }
                return true;
            });
        }

        /// <summary>The names of the user's SSO roles (column "Name"), by name; null when the query fails.</summary>
        public DataSet GetPartnerUserSsoRolesList(Connection conn, int partnerId, int partnerUserId)
        {
            return Try(() =>
            {
                // the roles the user is a member of
                DataSet dataSet = new DataSet();
                dataSet.Tables.Add(conn.Select(
                    "SELECT r.[Name] FROM [PartnerSSORoles] r JOIN [PartnerSSORolesUsers] ru ON ru.[Role Id]=r.[Id] " +
                    "WHERE r.[Partner Id]=@p0 AND ru.[Partner User Id]=@p1 ORDER BY r.[Name]", partnerId, partnerUserId));
                return dataSet;
            });
        }
    }
}
