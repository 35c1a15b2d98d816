using System;
using System.Collections.Generic;
using System.Linq;

namespace SyleLioClassLib.Database
{
    /// <summary>Reads and writes the API keys of a tenant ([PartnerApi]).</summary>
    public class InterfacePartnerApi : InterfaceBase
    {
        /// <summary>
        /// The key apiId of the tenant partnerId; null when it does not exist or belongs to
        /// another tenant.
        /// </summary>
        public TablePartnerApi GetPartnerApi(Connection conn, int partnerId, int apiId)
        {
            return Try(() =>
            {
                // The tenant is part of the condition, so an id of another tenant finds nothing.
                return RowMapper.First<TablePartnerApi>(conn.Select(
                    "SELECT * FROM [PartnerApi] WHERE [Id]=@p0 AND [Partner Id]=@p1", apiId, partnerId));
            });
        }

        /// <summary>The keys of a tenant, oldest first.</summary>
        public List<TablePartnerApi> GetPartnerApiList(Connection conn, int partnerId)
        {
            return Try(() =>
            {
                return RowMapper.All<TablePartnerApi>(conn.Select(
                    "SELECT * FROM [PartnerApi] WHERE [Partner Id]=@p0 ORDER BY [Id]", partnerId));
            });
        }

        /// <summary>True when the tenant already has a key with this description.</summary>
        public bool PartnerApiAlreadyExists(Connection conn, int partnerId, string description)
        {
            return Try(() =>
            {
                object count = conn.Scalar(
                    "SELECT COUNT(*) FROM [PartnerApi] WHERE [Partner Id]=@p0 AND [Description]=@p1", partnerId, description);
                return Convert.ToInt32(count) > 0;
            });
        }

        /// <summary>Adds the key; on success partnerApi.Id and CreatedDate hold the new row's values.</summary>
        public bool InsertPartnerApi(Connection conn, TablePartnerApi partnerApi)
        {
            return Try(() =>
            {
                // The creation time is the server's local time, as the other dates of the tables.
                DateTime createdDate = DateTime.Now;
                int id = conn.Insert(
                    "INSERT INTO [PartnerApi] ([Partner Id],[Created Date],[Created By Partner User Id],[Description],[Access Login],[Access Key],[Access Rights]) " +
                    "VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6)",
                    partnerApi.PartnerId, createdDate, partnerApi.CreatedByPartnerUserId, partnerApi.Description,
                    partnerApi.AccessLogin, partnerApi.AccessKey, partnerApi.AccessRights);

                // The caller goes on with the stored row's id.
                partnerApi.Id = id;
                partnerApi.CreatedDate = createdDate;
                return id > 0;
            });
        }

        /// <summary>Saves the description, key and rights of an existing key of its tenant.</summary>
        public bool UpdatePartnerApi(Connection conn, TablePartnerApi partnerApi)
        {
            return Try(() =>
            {
                int rows = conn.Execute(
                    "UPDATE [PartnerApi] SET [Description]=@p0, [Access Key]=@p1, [Access Rights]=@p2 WHERE [Id]=@p3 AND [Partner Id]=@p4",
                    partnerApi.Description, partnerApi.AccessKey, partnerApi.AccessRights, partnerApi.Id, partnerApi.PartnerId);
                return rows == 1;
            });
        }

        /// <summary>Deletes the keys with these ids; false (and the error) when the statement fails.</summary>
        public bool DeletePartnerApi(Connection conn, int[] ids)
        {
            return Try(() =>
            {
                // One parameter per id keeps the statement free of concatenated values.
                string[] names = ids.Select((id, index) => "@p" + index).ToArray();
                conn.Execute("DELETE FROM [PartnerApi] WHERE [Id] IN (" + string.Join(",", names) + ")", ids.Cast<object>().ToArray());
                return true;
            });
        }
    }
}
