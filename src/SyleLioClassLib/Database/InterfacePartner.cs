using System;
using System.Data;
using System.Linq;

namespace SyleLioClassLib.Database
{
    public partial class InterfacePartner : InterfaceBase
    {
        public TablePartner GetPartner(Connection conn, int partnerId)
        {
            return Try(() => RowMapper.First<TablePartner>(conn.Select("SELECT * FROM [Partner] WHERE [Id]=@p0", partnerId)));
        }

        public TablePartner FindPartnerByAuthServerLoginName(Connection conn, string loginName)
        {
            return Try(() => RowMapper.First<TablePartner>(conn.Select("SELECT * FROM [Partner] WHERE [Auth Server Login Name]=@p0", loginName)));
        }

        /// <summary>The tenant whose domain is domainName; null when there is none.</summary>
        public TablePartner GetDomain(Connection conn, string domainName)
        {
            return Try(() =>
            {
                return RowMapper.First<TablePartner>(conn.Select("SELECT * FROM [Partner] WHERE [Domain Name]=@p0", domainName));
            });
        }

        /// <summary>The tenant whose AuthServer login is loginName; null when there is none.</summary>
        public TablePartner GetPartnerIdByLoginName(Connection conn, string loginName)
        {
            return FindPartnerByAuthServerLoginName(conn, loginName);
        }

        /// <summary>True when another tenant than partnerId prints its serial numbers with this prefix.</summary>
        public bool IsSerialNumberPrefixInUse(Connection conn, int partnerId, string prefix)
        {
            return Try(() =>
            {
                object count = conn.Scalar("SELECT COUNT(*) FROM [Partner] WHERE [Printed Serial Number Prefix]=@p0 AND [Id]<>@p1", prefix, partnerId);
                return Convert.ToInt32(count) > 0;
            });
        }

        /// <summary>
        /// Adds a tenant with its settings and SSO settings. A tenant without an AuthServer login
        /// gets its domain as login name and a new random password, and a new master seed
        /// (tokens are made from it). On success partner.Id and the settings' PartnerId are set.
        /// </summary>
        public bool InsertPartner(Connection conn, KeyProviderInfo keyManagement, TablePartner partner, TablePartnerSettings settings, TablePartnerSSOSettings ssoSettings)
        {
            return Try(() =>
            {
                // The tenant's own secrets and the time of the change.
                if (string.IsNullOrEmpty(partner.AuthServerLoginName))
                {
                    partner.AuthServerLoginName = partner.DomainName;
                }
                if (string.IsNullOrEmpty(partner.AuthServerLoginPassword))
                {
                    partner.AuthServerLoginPassword = InterfacePartnerUserSsoActivation.NewToken();
                }
                if (string.IsNullOrEmpty(partner.MasterSeed))
                {
                    partner.MasterSeed = InterfacePartnerUserSsoActivation.NewToken().Substring(0, 40);
                }
                partner.LastUpdated = DateTime.Now;
                partner.Id = RowMapper.InsertRow(conn, "Partner", partner);

                // The settings rows belong to the new tenant.
                settings.PartnerId = partner.Id;
                settings.Id = RowMapper.InsertRow(conn, "PartnerSettings", settings);
                if (ssoSettings != null)
                {
                    ssoSettings.PartnerId = partner.Id;
                    ssoSettings.Id = RowMapper.InsertRow(conn, "PartnerSSOSettings", ssoSettings);
                }
                return partner.Id > 0;
            });
        }

        /// <summary>Saves the tenant's row (the time of the change is now).</summary>
        public bool UpdatePartner(Connection conn, TablePartner partner)
        {
            return Try(() =>
            {
                partner.LastUpdated = DateTime.Now;
                return RowMapper.UpdateRow(conn, "Partner", partner, partner.Id) == 1;
            });
        }

        /// <summary>The tenant of a single-tenant install (its first tenant); null when there is none.</summary>
        public TablePartner GetDefaultDomain(Connection conn)
        {
            return Try(() =>
            {
                return RowMapper.First<TablePartner>(conn.Select("SELECT * FROM [Partner] ORDER BY [Id] LIMIT 1"));
            });
        }

        /// <summary>Deletes the tenants with every row of theirs (each table's [Partner Id] rows; rows of their users follow them).</summary>
        public bool DeletePartner(Connection conn, int[] ids)
        {
            return Try(() =>
            {
                // every table of the database that has a [Partner Id] column
                DataTable tables = conn.Select("SELECT TABLE_NAME FROM information_schema.COLUMNS WHERE TABLE_SCHEMA=DATABASE() AND COLUMN_NAME='Partner Id'");
                foreach (int id in ids)
                {
                    foreach (DataRow table in tables.Rows)
                    {
                        conn.Execute("DELETE FROM [" + table[0] + "] WHERE [Partner Id]=@p0", id);
                    }
                    conn.Execute("DELETE FROM [Partner] WHERE [Id]=@p0", id);
                }
                return true;
            });
        }

        /// <summary>The tenants a statement selects (null: every tenant by name, with Id, Partner Name and Domain Name), as a data set of one table.</summary>
        public DataSet GetPartnerList(Connection conn, string sql = null)
        {
            return Try(() =>
            {
                // run the query into a data set of one table
                DataSet dataSet = new DataSet();
                dataSet.Tables.Add(conn.Select(sql ?? "SELECT [Id], [Partner Name], [Domain Name] FROM [Partner] ORDER BY [Partner Name]"));
                return dataSet;
            });
        }
    }
}
