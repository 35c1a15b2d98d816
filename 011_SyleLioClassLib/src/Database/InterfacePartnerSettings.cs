using System.Linq;

namespace SyleLioClassLib.Database
{
    public partial class InterfacePartnerSettings : InterfaceBase
    {
        public TablePartnerSettings FindPartnerSettingsByPartnerId(Connection conn, int partnerId) =>
            Try(() => RowMapper.First<TablePartnerSettings>(conn.Select("SELECT * FROM [PartnerSettings] WHERE [Partner Id]=@p0", partnerId)));

        public KeyProviderInfo GetKeyProviderInfo(Connection conn, int partnerId) =>
            new KeyProviderInfo(FindPartnerSettingsByPartnerId(conn, partnerId));
    }
}
