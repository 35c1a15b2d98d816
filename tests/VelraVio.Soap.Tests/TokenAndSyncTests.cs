/*
 * Exercises three WCF services over plain SOAP through the Soap helpers: session tokens, directory
 * user sync and the event-log pull. The first two tests sign in with the system tenant's
 * credentials from Creds and check results by ErrorCode and by reading MfaDb directly. The
 * event-log test builds a tenant of its own and deletes it afterwards.
 */
using System;
using System.Xml.Linq;
using Xunit;
using static VelraVio.Soap.Tests.Soap;

namespace VelraVio.Soap.Tests
{
    /// <summary>SyleLioAuthServiceTokens.svc, DirectorySyncService.svc and EventLogSyncService.svc.</summary>
    public class TokenAndSyncTests
    {
        /// <summary>
        /// Fixes the tokens service's path and contract, so each call names only the operation and
        /// its arguments.
        /// </summary>
        static XElement Tokens(string op, params (string, object)[] args) => Wcf("AuthServer/SyleLioAuthServiceTokens.svc", "ISyleLioAuthServiceTokens", op, args);

        [Fact]
        public void SessionTokenCreatedCheckedAndExpired()
        {
            string login = NewLogin("sess");
            AsmxTests.Enrol(login, 0);
            // Moves the password expiry a day ahead; without it the sign-in below would be refused
            // for a password that must be changed first.
            PasswordNotExpired(login);
            var user = Creds().With(("authServerPartnerUserLoginName", login));
            // A wrong password must come back with a nonzero ErrorCode before the right one is
            // tried.
            Assert.NotEqual(0, Tokens("CreateSessionToken", user.With(("authServerPartnerUserLoginPassword", "wrong"), ("durationMinutes", 5), ("tokenType", 1))).Code());
            string token = Tokens("CreateSessionToken", user.With(("authServerPartnerUserLoginPassword", "Pw-" + login), ("durationMinutes", 5), ("tokenType", 1))).Ok().Field("SessionToken");
            Tokens("IsSessionTokenValid", user.With(("sessionTokenId", token))).Ok();
            Tokens("ExpireSessionToken", user.With(("sessionTokenId", token))).Ok();
            // An expired token gives 9123, the same code as an id that was never issued (next
            // line).
            Assert.Equal(9123, Tokens("IsSessionTokenValid", user.With(("sessionTokenId", token))).Code());
            Assert.Equal(9123, Tokens("IsSessionTokenValid", user.With(("sessionTokenId", "no-such-token"))).Code());
        }

        [Fact]
        public void DirectoryUsersSynchronized()
        {
            XNamespace dc = "http://schemas.datacontract.org/2004/07/DirectorySyncServiceLib";
            string a = NewLogin("dir"), b = NewLogin("dir");
            // The object array of these elements becomes the users element's children, because
            // Call hands any non-bool value straight to the XElement constructor.
            XElement User(string login, string given) => new XElement(dc + "DirectoryUser", new XElement(dc + "Email", login + "@example.org"),
                new XElement(dc + "GivenName", given), new XElement(dc + "MobileNumber", "+15555550126"), new XElement(dc + "SirName", "Sync"), new XElement(dc + "Username", login));
            Wcf("AuthServer/DirectorySyncService.svc", "IDirectorySyncService", "SynchronizeUsers", Creds().With(
                ("users", new object[] { User(a, "Ada"), User(b, "Bob") }), ("groupNumber", 0), ("lastGroup", true))).Ok();
            Assert.Equal("Bob", Scalar("SELECT `First Name` FROM PartnerUser WHERE `Partner Id` = 1 AND `Login Name` = @l", ("@l", b)));
            Assert.Equal(a + "@example.org", Scalar("SELECT Email FROM PartnerUser WHERE `Partner Id` = 1 AND `Login Name` = @l", ("@l", a)));
        }

        [Fact]
        public void EventLogPulledOneAtATime()
        {
            // a tenant of its own, so that no other test's audit rows come between
            string login = NewLogin("evt"), password = Guid.NewGuid().ToString("N");
            // ExecuteScalar returns the trailing SELECT LAST_INSERT_ID(), the new tenant's Id; the
            // unique login doubles as its name and domain.
            int partner = Convert.ToInt32(Scalar("INSERT INTO Partner (`Partner Name`, `Last Updated`, `Auth Server Login Name`, `Auth Server Login Password`, `Domain Name`) " +
                "VALUES (@l, UTC_TIMESTAMP(), @l, @p, @l); SELECT LAST_INSERT_ID()", ("@l", login), ("@p", password)));
            Scalar("INSERT INTO PartnerSettings (`Partner Id`, EventSpoolerSuccess, EventSpoolerError, EventSpoolerWarning, EventSpoolerActionRequired, EventSpoolerInfo) " +
                "VALUES (@i, '1', '1', '1', '1', '1')", ("@i", partner));
            XElement Call(string op) => Wcf("AuthServer/EventLogSyncService.svc", "IEventLogSyncService", op,
                ("authServerPartnerLoginName", login), ("authServerPartnerLoginPassword", password));
            // LastEventLogSyncId is the marker each pull moves forward.
            int Mark() => Convert.ToInt32(Scalar("SELECT LastEventLogSyncId FROM PartnerSettings WHERE `Partner Id` = @i", ("@i", partner)));
            try
            {
                // each pull hands out the oldest row not handed out yet: here the audit row of its own authorisation
                Assert.Contains("API request authorized", Call("PullEventLog").Ok().Field("Message"));
                int first = Mark();
                // The row the marker points to must now carry a RemoteSyncDate.
                Assert.NotNull(Scalar("SELECT RemoteSyncDate FROM PartnerUserAudit WHERE Id = @i", ("@i", first)));
                Call("PullEventLog").Ok();
                // A second pull must move the marker past the first row.
                Assert.True(Mark() > first);
                Assert.Equal("0", Call("GetCount").Ok().Field("Count"));
            }
            finally
            {
                // Runs even when an assertion fails, deleting the audit rows and settings before
                // the tenant itself.
                Scalar("DELETE FROM PartnerUserAudit WHERE `Partner Id` = @i; DELETE FROM PartnerSettings WHERE `Partner Id` = @i; DELETE FROM Partner WHERE Id = @i", ("@i", partner));
            }
        }
    }
}
