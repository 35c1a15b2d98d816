using System;
using System.Xml.Linq;
using Xunit;
using static VelraVio.Soap.Tests.Soap;

namespace VelraVio.Soap.Tests
{
    /// <summary>SyleLioAuthServiceTokens.svc, DirectorySyncService.svc and EventLogSyncService.svc.</summary>
    public class TokenAndSyncTests
    {
        static XElement Tokens(string op, params (string, object)[] args) => Wcf("AuthServer/SyleLioAuthServiceTokens.svc", "ISyleLioAuthServiceTokens", op, args);

        [Fact]
        public void SessionTokenCreatedCheckedAndExpired()
        {
            string login = NewLogin("sess");
            AsmxTests.Enrol(login, 0);
            PasswordNotExpired(login);
            var user = Creds().With(("authServerPartnerUserLoginName", login));
            Assert.NotEqual(0, Tokens("CreateSessionToken", user.With(("authServerPartnerUserLoginPassword", "wrong"), ("durationMinutes", 5), ("tokenType", 1))).Code());
            string token = Tokens("CreateSessionToken", user.With(("authServerPartnerUserLoginPassword", "Pw-" + login), ("durationMinutes", 5), ("tokenType", 1))).Ok().Field("SessionToken");
            Tokens("IsSessionTokenValid", user.With(("sessionTokenId", token))).Ok();
            Tokens("ExpireSessionToken", user.With(("sessionTokenId", token))).Ok();
            Assert.Equal(9123, Tokens("IsSessionTokenValid", user.With(("sessionTokenId", "no-such-token"))).Code());
        }

        [Fact]
        public void DirectoryUsersSynchronized()
        {
            XNamespace dc = "http://schemas.datacontract.org/2004/07/DirectorySyncServiceLib";
            string a = NewLogin("dir"), b = NewLogin("dir");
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
            static XElement Call(string op) => Wcf("AuthServer/EventLogSyncService.svc", "IEventLogSyncService", op, Creds());
            Scalar("UPDATE PartnerSettings SET EventSpoolerSuccess = '1', EventSpoolerError = '1', EventSpoolerWarning = '1', EventSpoolerActionRequired = '1', EventSpoolerInfo = '1' WHERE `Partner Id` = 1");
            var first = Call("PullEventLog").Ok();
            Assert.False(string.IsNullOrEmpty(first.Field("Message")));
            int id = Convert.ToInt32(Scalar("SELECT LastEventLogSyncId FROM PartnerSettings WHERE `Partner Id` = 1"));
            Assert.NotNull(Scalar("SELECT RemoteSyncDate FROM PartnerUserAudit WHERE Id = @i", ("@i", id)));
            Call("PullEventLog").Ok();
            Assert.True(Convert.ToInt32(Scalar("SELECT LastEventLogSyncId FROM PartnerSettings WHERE `Partner Id` = 1")) > id);
            var count = Call("GetCount").Ok();
            Assert.Equal("0", count.Field("Count"));
        }
    }
}
