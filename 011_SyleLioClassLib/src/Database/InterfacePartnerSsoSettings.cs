using System.Linq;

namespace SyleLioClassLib.Database
{
    public partial class InterfacePartnerSsoSettings : InterfaceBase
    {
        public TablePartnerSSOSettings GetPartnerSsoSettingsByPartnerId(Connection conn, int partnerId) =>
            Try(() => RowMapper.First<TablePartnerSSOSettings>(conn.Select("SELECT * FROM [PartnerSSOSettings] WHERE [Partner Id]=@p0", partnerId)));
    }
}
