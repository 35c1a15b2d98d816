using Xunit;

namespace SyleLioClassLib.Tests
{
    /// <summary>The code's T-SQL as the portal sends it, run on MariaDB.</summary>
    public class ConnectionTests : IClassFixture<Tenant>
    {
        private readonly Tenant _t;

        public ConnectionTests(Tenant tenant)
        {
            _t = tenant;
        }

        [Fact]
        public void SelectTopAndStringsJoinedByPlusRunAsSqlServerWouldRunThem()
        {
            // two users of the tenant; names joined with + and literals, the first of them by TOP
            _t.Conn.Execute("INSERT INTO [PartnerUser] ([Partner Id],[Login Name],[First Name],[Last Name]) VALUES (@p0,'b-login','Bea','Bo'),(@p0,'a-login','Al','Ash')", _t.Partner.Id);
            System.Data.DataTable rows = _t.Conn.Select(string.Format("SELECT TOP({0}) Id, [Login Name] + ' (' + [First Name] + ' ' + [Last Name] + ')' AS Name " +
                "FROM [PartnerUser] WHERE [Partner Id]=@p0 ORDER BY [Login Name] ASC", 1), _t.Partner.Id);

            Assert.Single(rows.Rows);
            Assert.Equal("a-login (Al Ash)", rows.Rows[0]["Name"]);
        }
    }
}
