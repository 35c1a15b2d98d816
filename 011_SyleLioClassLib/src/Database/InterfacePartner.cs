using System.Linq;

namespace SyleLioClassLib.Database
{
    public partial class InterfacePartner : InterfaceBase
    {
        public TablePartner GetPartner(Connection conn, int partnerId) =>
            Try(() => RowMapper.First<TablePartner>(conn.Select("SELECT * FROM [Partner] WHERE [Id]=@p0", partnerId)));

        public TablePartner FindPartnerByAuthServerLoginName(Connection conn, string loginName) =>
            Try(() => RowMapper.First<TablePartner>(conn.Select("SELECT * FROM [Partner] WHERE [Auth Server Login Name]=@p0", loginName)));
    }
}
