using System;
using System.Data;

namespace SyleLioClassLib.Database
{
    /// <summary>Reads and writes a tenant's Entra EAM settings ([EamConfig], one row per tenant).</summary>
    public class InterfaceEamConfig : InterfaceBase
    {
        /// <summary>The tenant's settings, or null when none were saved.</summary>
        public TableEamConfig GetEamConfigByPartnerId(Connection conn, int partnerId)
        {
            return Try(() =>
            {
                DataTable rows = conn.Select("SELECT * FROM [EamConfig] WHERE [PartnerId]=@p0", partnerId);
                return RowMapper.First<TableEamConfig>(rows);
            });
        }

        /// <summary>Adds the tenant's settings, stamped with the time of creation (UTC).</summary>
        public bool AddEamConfig(Connection conn, TableEamConfig eam)
        {
            return Try(() =>
            {
                // the creation time, then the row
                eam.CreatedAt = DateTime.UtcNow;
                eam.Id = conn.Insert(
                    "INSERT INTO [EamConfig] ([PartnerId],[Enabled],[ClientId],[EntraOpenIdConfigurationUrl],[RedirectUris],[Acr],[CreatedAt]) " +
                    "VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6)",
                    eam.PartnerId, eam.Enabled, eam.ClientId, eam.EntraOpenIdConfigurationUrl, eam.RedirectUris, eam.Acr, eam.CreatedAt);
                return true;
            });
        }

        /// <summary>Writes the tenant's settings, stamped with the time of the change (UTC).</summary>
        public bool UpdateEamConfig(Connection conn, TableEamConfig eam)
        {
            return Try(() =>
            {
                // the change time, then the row
                eam.UpdatedAt = DateTime.UtcNow;
                conn.Execute(
                    "UPDATE [EamConfig] SET [Enabled]=@p0,[ClientId]=@p1,[EntraOpenIdConfigurationUrl]=@p2,[RedirectUris]=@p3,[Acr]=@p4,[UpdatedAt]=@p5 " +
                    "WHERE [Id]=@p6",
                    eam.Enabled, eam.ClientId, eam.EntraOpenIdConfigurationUrl, eam.RedirectUris, eam.Acr, eam.UpdatedAt, eam.Id);
                return true;
            });
        }
    }
}
