using System.Linq;

namespace SyleLioClassLib.Database
{
    public partial class InterfaceDevice : InterfaceBase
    {
        /// <summary>The tokens assigned to a user; printedSerialNumber null gives all of them.</summary>
        public TableDevice[] FindDeviceByPrintedSerialNumber(Connection conn, int partnerUserId, string printedSerialNumber) =>
            Try(() => RowMapper.All<TableDevice>(conn.Select(
                "SELECT * FROM [Device] WHERE [Assigned Partner User Id]=@p0 AND (@p1 IS NULL OR [Printed Serial Number]=@p1) ORDER BY [Id]",
                partnerUserId, printedSerialNumber)).ToArray());

        public TableDevice GetDevice(Connection conn, int id) =>
            Try(() => RowMapper.First<TableDevice>(conn.Select("SELECT * FROM [Device] WHERE [Id]=@p0", id)));
    }
}
