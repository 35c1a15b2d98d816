/*
 * Test fixture that creates a partner with a random login and password, a settings row and a
 * connected Connection for one test class. It enrols users with tokens through AuthServerApi and,
 * on disposal, deletes the rows kept under the partner's id. xUnit builds one per class that asks
 * for it through IClassFixture.
 */
using System;
using SyleLioClassLib;
using SyleLioClassLib.Database;
using Xunit;

namespace SyleLioClassLib.Tests
{
    /// <summary>A tenant of its own in the private MariaDB (tools/db.sh) for each test class.</summary>
    public sealed class Tenant : IDisposable
    {
        public readonly string Login = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
        public readonly string Password = Guid.NewGuid().ToString("N");
        public readonly Connection Conn;
        public readonly TablePartner Partner;

        public Tenant()
        {
            // The MFADB_CONNECTION environment variable wins over the built-in local string. It is
            // set before the Connection is built.
            Connection.ConnectionStringOverride = Environment.GetEnvironmentVariable("MFADB_CONNECTION")
                ?? "Server=127.0.0.1;Port=3307;User ID=mfa;Password=mfa;Database=MfaDb";
            Conn = new Connection();
            Assert.True(Conn.Connect(true), Conn.GetLastError());
            // The random login serves as partner name, auth-server login and domain name; the
            // random password is the auth-server password.
            var id = Conn.Insert("INSERT INTO [Partner] ([Partner Name],[Last Updated],[Auth Server Login Name],[Auth Server Login Password],[Domain Name]) VALUES (@p0,UTC_TIMESTAMP(),@p0,@p1,@p0)", Login, Password);
            // Every tenant starts with Max User Failed Logins set to 3.
            Conn.Execute("INSERT INTO [PartnerSettings] ([Partner Id],[Max User Failed Logins]) VALUES (@p0,3)", id);
            Partner = new InterfacePartner().GetPartner(Conn, id);
        }

        public AuthServerApi Api() => new AuthServerApi { ApiRequestData = "{}" };

        /// <summary>Enrols a user with a token of the given type and hex key; returns the token's unique id.</summary>
        public string Enrol(string user, string password, int type, string keyHex)
        {
            string deviceId = null, single = null;
            var api = Api();
            // Enrols a Mobile device with six digits, offline use allowed and SMS notification.
            // keyHex may be null, as some tests pass it. The device id comes back through the ref
            // argument.
            Assert.True(api.EnrollUser(Conn, Partner, "First", "Last", user, password, user + "@example.test", "+15550100", ((short)DeviceType.Mobile).ToString(),
                type.ToString(), "6", null, null, keyHex, "", "", "", Enums.DeviceEnabledStatusEnum.Enabled, Enums.UserStatusEnum.Enabled, null, "",
                null, null, ref deviceId, 2, new Constants.MobileUsage(Constants.MobileUsage.FlagsEnum.OfflineAllowed, 0), "", "", false, ref single,
                Enums.NotificationTransportEnum.NotificationSMS), api.ErrorMsg);
            return deviceId;
        }

        public void Dispose()
        {
            Conn.Execute("DELETE FROM [PartnerUserOTP] WHERE [Partner User Id] IN (SELECT [Id] FROM [PartnerUser] WHERE [Partner Id]=@p0)", Partner.Id);
            // PartnerUserOTP rows are matched through the tenant's user ids. The other tables are
            // deleted by Partner Id, children first and the Partner row last.
            foreach (var table in new[] { "[MobilePushNotification]", "[PartnerUserTransaction]", "[DeviceFIDOApp]", "[Device]", "[PartnerUserSSOActivation]", "[PartnerUser]", "[PartnerApi]", "[PartnerSettings]", "[PartnerUserAudit]" })
                Conn.Execute("DELETE FROM " + table + " WHERE [Partner Id]=@p0", Partner.Id);
            Conn.Execute("DELETE FROM [Partner] WHERE [Id]=@p0", Partner.Id);
            Conn.Dispose();
        }
    }
}
