/*
 * Reads and writes a tenant's settings row in [PartnerSettings], which is found by [Partner Id],
 * and builds the settings a new tenant starts with. Lookups, inserts and updates run inside Try
 * and map rows through RowMapper. GetKeyProviderInfo builds its result from the row that
 * FindPartnerSettingsByPartnerId returns.
 */
using System;
using System.Linq;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Sps;

namespace SyleLioClassLib.Database
{
    public partial class InterfacePartnerSettings : InterfaceBase
    {
        public TablePartnerSettings FindPartnerSettingsByPartnerId(Connection conn, int partnerId)
        {
            return Try(() => RowMapper.First<TablePartnerSettings>(conn.Select("SELECT * FROM [PartnerSettings] WHERE [Partner Id]=@p0", partnerId)));
        }

        public KeyProviderInfo GetKeyProviderInfo(Connection conn, int partnerId)
        {
            // The row is looked up by the tenant id, not by the settings row's own Id.
            return new KeyProviderInfo(FindPartnerSettingsByPartnerId(conn, partnerId));
        }

        /// <summary>The settings a new tenant starts with.</summary>
        public TablePartnerSettings GetDefaultSettings()
        {
            // ExpirationDate counts from the moment of the call, so it is three months after that
            // call; each OTP lifetime of 300 seconds is five minutes.
            return new TablePartnerSettings
            {
                MaxDevices = 20,
                MaxUserFailedLogins = 10,
                MaxUsers = 20,
                ExpirationDate = DateTime.Now.AddMonths(3),
                TempOTPLifeTimeSeconds = 300,
                SMSOTPLifeTimeSeconds = 300,
                EmailOTPLifeTimeSeconds = 300,
                EncyptionType = (short)KeyManagementProviderEnum.NONE_BASE64,
                DirectoryAuthType = (short)LoginTypeEnum.USE_INTERNAL_AUTHENTICATION,
                EventSpoolerError = "0",
                EventSpoolerInfo = "0",
                EventSpoolerWarning = "0",
                EventSpoolerSuccess = "0",
                EventSpoolerActionRequired = "0",
                TimeZone = "Eastern Standard Time"
            };
        }

        /// <summary>Adds the settings row of settings.PartnerId; on success settings.Id is the new row's.</summary>
        public bool InsertPartnerSettings(Connection conn, TablePartnerSettings settings)
        {
            return Try(() =>
            {
                // settings.PartnerId must already name the tenant, as
                // InterfacePartner.InsertPartner sets it before its own insert.
                settings.Id = RowMapper.InsertRow(conn, "PartnerSettings", settings);
                return settings.Id > 0;
            });
        }

        /// <summary>Saves every column of the settings row.</summary>
        public bool UpdatePartnerSettings(Connection conn, TablePartnerSettings settings)
        {
            return Try(() =>
            {
                // The row is matched by settings.Id, not by PartnerId, and the result is true only
                // when exactly one row changed.
                return RowMapper.UpdateRow(conn, "PartnerSettings", settings, settings.Id) == 1;
            });
        }
    }
}
