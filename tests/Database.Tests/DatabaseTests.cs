/*
 * Builds a database from the repository's schema and seed scripts, checks what the seed holds, and
 * runs SQL with bracketed names against it. SchemaFixture creates the database in its constructor
 * and drops it in Dispose. DatabaseTests gets the fixture through IClassFixture, so both tests in
 * the class share one fixture and one database. Tests query through Open, whose session sql_mode
 * lets the bracketed table and column names parse.
 */
using System;
using System.IO;
using MySqlConnector;
using Xunit;

namespace Database.Tests
{
    /// <summary>
    /// Loads database/MfaDb.sql and database/MfaDbSeed.sql into an empty database of the private
    /// MariaDB (tools/db.sh), as tools/db.sh does for MfaDb, and drops it afterwards.
    /// </summary>
    public sealed class SchemaFixture : IDisposable
    {
        /// <summary>
        /// Has no Database part, so the fixture can drop and create the test database before it
        /// exists.
        /// </summary>
        private const string Server = "Server=127.0.0.1;Port=3307;User ID=mfa;Password=mfa;";
        public const string Name = "mfadb_schema_test";
        public string ConnectionString => Server + "Database=" + Name;

        public SchemaFixture()
        {
            // Dropping first clears a database left behind by a run that never reached Dispose.
            Execute(Server, "DROP DATABASE IF EXISTS " + Name + "; CREATE DATABASE " + Name);
            // The schema runs before the seed because the seed inserts into the schema's tables.
            // Each script is sent as one multi-statement command.
            Execute(ConnectionString, File.ReadAllText(RepoFile("database/MfaDb.sql")));
            Execute(ConnectionString, File.ReadAllText(RepoFile("database/MfaDbSeed.sql")));
        }

        public void Dispose() => Execute(Server, "DROP DATABASE IF EXISTS " + Name);

        private static string RepoFile(string relative)
        {
            // Tries the base directory and then each parent for the relative path. If the
            // filesystem root is passed with no match, it throws FileNotFoundException.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, relative)))
                    return Path.Combine(dir.FullName, relative);
            throw new FileNotFoundException(relative);
        }

        private static void Execute(string connectionString, string sql)
        {
            using var conn = new MySqlConnection(connectionString);
            conn.Open();
            using var cmd = new MySqlCommand(sql, conn);
            cmd.ExecuteNonQuery();
        }

        /// <summary>A connection as SyleLioClassLib's Connection opens it: MSSQL added to sql_mode, so [names] work.</summary>
        public MySqlConnection Open()
        {
            var conn = new MySqlConnection(ConnectionString);
            conn.Open();
            // Appends to the session's current modes rather than replacing them, so the modes
            // already set stay on.
            Run(conn, "SET SESSION sql_mode = CONCAT(@@SESSION.sql_mode, ',MSSQL')");
            return conn;
        }

        public static object Scalar(MySqlConnection conn, string sql)
        {
            using var cmd = new MySqlCommand(sql, conn);
            return cmd.ExecuteScalar();
        }

        /// <summary>
        /// Returns the affected row count, which the delete loop asserts is 1 for each statement.
        /// </summary>
        public static int Run(MySqlConnection conn, string sql)
        {
            using var cmd = new MySqlCommand(sql, conn);
            return cmd.ExecuteNonQuery();
        }
    }

    public class DatabaseTests : IClassFixture<SchemaFixture>
    {
        private readonly SchemaFixture _db;

        public DatabaseTests(SchemaFixture fixture) => _db = fixture;

        [Fact]
        public void Seed_GivesSystemTenantAndSuperAdminWhoMustChangeThePassword()
        {
            using var conn = _db.Open();
            // Tenant 1 is the seeded system tenant. It must also have an auth server login
            // password and exactly one SSO settings row.
            Assert.Equal("system", SchemaFixture.Scalar(conn, "SELECT [Domain Name] FROM [Partner] WHERE [Id] = 1"));
            Assert.NotNull(SchemaFixture.Scalar(conn, "SELECT [Auth Server Login Password] FROM [Partner] WHERE [Id] = 1"));
            Assert.Equal(1L, SchemaFixture.Scalar(conn, "SELECT COUNT(*) FROM [PartnerSSOSettings] WHERE [Partner Id] = 1"));

            // Key management None (EncyptionType 0): the password is stored as typed; a set
            // [Password Expiration Days] with a NULL [Password Expiration Date] forces the change.
            using var cmd = new MySqlCommand(
                "SELECT u.[Login Password], u.[Admin Privilege], u.[Super Admin Privilege], u.[Password Expiration Date], " +
                "s.[EncyptionType], s.[Password Expiration Days] FROM [PartnerUser] u " +
                "JOIN [PartnerSettings] s ON s.[Partner Id] = u.[Partner Id] WHERE u.[Login Name] = 'admin'", conn);
            using var r = cmd.ExecuteReader();
            Assert.True(r.Read());
            Assert.Equal("ChangeMe1", r.GetString(0));
            Assert.Equal("S", r.GetString(1));
            Assert.Equal("Y", r.GetString(2));
            Assert.True(r.IsDBNull(3));
            Assert.Equal(0, r.GetInt16(4));
            Assert.False(r.IsDBNull(5));
            // A second Read returning false shows the seed has exactly one user named admin.
            Assert.False(r.Read());
        }

        [Fact]
        public void FirstCommitSql_RunsAgainstTheSchema()
        {
            using var conn = _db.Open();
            // Creates a user in tenant 1 and gets its id from the same batch. Every row below
            // hangs off that id.
            var id = Convert.ToInt32(SchemaFixture.Scalar(conn,
                "INSERT INTO [PartnerUser] ([Partner Id], [Login Name], [Admin Privilege], [Created Date]) VALUES (1, 'ann', 'Y', NOW(6)); SELECT LAST_INSERT_ID()"));
            // One row for each child table. The Device row is assigned to the user, so the later
            // UPDATE has exactly one row to clear.
            SchemaFixture.Run(conn,
                $"INSERT INTO [PartnerUserEmail] ([PartnerUserId], [EmailAddress], [IsPrimary]) VALUES ({id}, 'ann@example.org', 1);" +
                $"INSERT INTO [PartnerUserOTP] ([Partner User Id], [OTP], [Used Date]) VALUES ({id}, '123456', NOW(6));" +
                $"INSERT INTO [PartnerUserSSOActivation] ([Partner Id], [Partner User Id], [SSO Name]) VALUES (1, {id}, 'ann');" +
                $"INSERT INTO [PartnerUserLicenseAcknowledgment] ([PartnerUserId], [AcknowledgeDate], [ExpiresDate]) VALUES ({id}, NOW(6), NOW(6));" +
                $"INSERT INTO [PartnerUserDashboard] ([PartnerUserId], [DashboardItemId], [DashboardChartTypeId]) VALUES ({id}, 1, 2);" +
                $"INSERT INTO [Device] ([Partner Id], [Serial Number], [OTP Length], [Serial Number Derivation Method], [Secret Key Derivation Method], [OTP Type], [Device Type], [Assigned Partner User Id], [Printed Serial Number]) VALUES (1, 1, 6, 0, 0, 1, 1, {id}, 'SYS1')");

            // 008 LicenseMonitorTest.aspx.cs: the audit row it seeds and the admins it lists.
            SchemaFixture.Run(conn, "INSERT INTO PartnerUserAudit ([Action], [ResultCode], [Severity], [Type], [Result], [Partner Id], [Date]) " +
                                    "VALUES (1, 0, 0, 0, 'License expiring in 5 days.', NULL, GETDATE())");
            // Finds the audit row just inserted the way the licence monitor query does: no tenant,
            // the expiring text, and today's date.
            Assert.Equal(1L, SchemaFixture.Scalar(conn, "SELECT COUNT(*) FROM PartnerUserAudit WHERE [Partner Id] IS NULL " +
                                                        "AND [Result] LIKE '%License expiring in%days%' AND CAST([Date] AS DATE) = CAST(GETDATE() AS DATE)"));
            // Scalar takes the first row, so the first undisabled 'S' user by tenant and login
            // must be the seeded admin with id 1. The user inserted above has 'Y' and is not
            // counted.
            Assert.Equal(1, Convert.ToInt32(SchemaFixture.Scalar(conn, "SELECT [Id] FROM PartnerUser WHERE [Admin Privilege] = 'S' " +
                                                                       "AND [Disabled Date] IS NULL ORDER BY [Partner Id], [Login Name]")));

            // 008 ServerJsonHelper.DeletePartnerUser: children cleared in this order, then the user;
            // the rows the code leaves (licence acknowledgment, dashboard) go with it.
            foreach (var sql in new[]
                     {
                         $"DELETE FROM [PartnerUserEmail] WHERE [PartnerUserId] IN ({id})",
                         $"DELETE FROM [PartnerUserOTP] WHERE [Partner User Id] IN ({id})",
                         $"DELETE FROM [PartnerUserSSOActivation] WHERE [Partner User Id] IN ({id}) AND [Partner Id] = 1",
                         $"UPDATE [Device] SET [Assigned Partner User Id] = NULL WHERE [Assigned Partner User Id] IN ({id}) AND [Partner Id] = 1",
                         $"DELETE FROM [PartnerUser] WHERE [Id] IN ({id}) AND [Partner Id] = 1",
                     })
                Assert.Equal(1, SchemaFixture.Run(conn, sql));
            // No statement in the loop touches PartnerUserLicenseAcknowledgment, so a count of 0
            // shows that deleting the user removed that row too.
            Assert.Equal(0L, SchemaFixture.Scalar(conn, $"SELECT COUNT(*) FROM [PartnerUserLicenseAcknowledgment] WHERE [PartnerUserId] = {id}"));
        }
    }
}
