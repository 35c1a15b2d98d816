/*
 * Checks every SOAP door of the site in two xUnit theories, each with one row per door. ServesWsdl
 * fetches the door's ?wsdl and expects a WSDL definitions document that mentions the door's port
 * type, or, for the ASMX door, one of its methods. RefusesWrongPartnerPassword makes one real call
 * per door with the system tenant's real login and a random wrong password, and expects a non-zero
 * ErrorCode with a message. The parameter names are cased as each door's own tests case them:
 * capitalised for the ASMX and PribeRio doors, lower-case for the rest.
 */
using System;
using System.Xml.Linq;
using Xunit;
using static VelraVio.Soap.Tests.Soap;

namespace VelraVio.Soap.Tests
{
    /// <summary>Every SOAP door serves its WSDL and refuses a call made with a wrong partner password.</summary>
    public class DoorTests
    {
        [Theory]
        [InlineData("AuthServer/AuthServerService.asmx?wsdl", "CreateUserTransaction")]
        [InlineData("AuthServer/PribeRio.svc?wsdl", "IPribeRio")]
        [InlineData("AuthServer/SyleLioAuthServiceU2F.svc?wsdl", "ISyleLioAuthServiceU2F")]
        [InlineData("AuthServer/SyleLioAuthServiceTokens.svc?wsdl", "ISyleLioAuthServiceTokens")]
        [InlineData("AuthServer/DirectorySyncService.svc?wsdl", "IDirectorySyncService")]
        [InlineData("AuthServer/EventLogSyncService.svc?wsdl", "IEventLogSyncService")]
        public void ServesWsdl(string path, string portType)
        {
            // Get has already asserted a success status. XDocument.Parse then fails the test on
            // any reply that is not XML.
            var wsdl = XDocument.Parse(Get(path));
            // Only the local name is compared, so the namespace or prefix of definitions does not
            // matter.
            Assert.Equal("definitions", wsdl.Root.Name.LocalName);
            // A plain text search over the serialised document, so the name may appear anywhere in
            // it.
            Assert.Contains(portType, wsdl.ToString());
        }

        [Theory]
        [InlineData("asmx")]
        [InlineData("PribeRio")]
        [InlineData("U2F")]
        [InlineData("Tokens")]
        [InlineData("DirectorySync")]
        [InlineData("EventLogSync")]
        public void RefusesWrongPartnerPassword(string door)
        {
            // The login is the real partner login, so only the password is wrong. A fresh GUID
            // guarantees it matches no stored password.
            string login = Partner.Value.Login, wrong = "wrong-" + Guid.NewGuid().ToString("N");
            // Each arm calls one operation of its door with the wrong credentials. The default arm
            // is the EventLogSync door.
            XElement r = door switch
            {
                "asmx" => Asmx("AuthServer/AuthServerService.asmx", "ValidateOTP", ("AuthServerPartnerLoginName", login),
                    ("AuthServerPartnerLoginPassword", wrong), ("AuthServerPartnerUserLoginName", "admin"), ("AuthOTP", "123456")),
                "PribeRio" => Wcf("AuthServer/PribeRio.svc", "IPribeRio", "ValidateOTP", ("AuthServerPartnerLoginName", login),
                    ("AuthServerPartnerLoginPassword", wrong), ("AuthServerPartnerUserLoginName", "admin"), ("AuthOTP", "123456")),
                "U2F" => Wcf("AuthServer/SyleLioAuthServiceU2F.svc", "ISyleLioAuthServiceU2F", "ValidateOTP", ("authServerPartnerLoginName", login),
                    ("authServerPartnerLoginPassword", wrong), ("authServerPartnerUserLoginName", "admin"), ("authOtp", "123456")),
                "Tokens" => Wcf("AuthServer/SyleLioAuthServiceTokens.svc", "ISyleLioAuthServiceTokens", "IsSessionTokenValid", ("authServerPartnerLoginName", login),
                    ("authServerPartnerLoginPassword", wrong), ("authServerPartnerUserLoginName", "admin"), ("sessionTokenId", "x")),
                "DirectorySync" => Wcf("AuthServer/DirectorySyncService.svc", "IDirectorySyncService", "SynchronizeUsers", ("authServerPartnerLoginName", login),
                    ("authServerPartnerLoginPassword", wrong), ("users", ""), ("groupNumber", 1), ("lastGroup", true)),
                _ => Wcf("AuthServer/EventLogSyncService.svc", "IEventLogSyncService", "PullEventLog", ("authServerPartnerLoginName", login),
                    ("authServerPartnerLoginPassword", wrong)),
            };
            // Call has already asserted an HTTP success status, so a refusal shows up only as a
            // non-zero ErrorCode and a non-empty ErrorMsg in the result.
            Assert.NotEqual(0, r.Code());
            Assert.False(string.IsNullOrEmpty(r.Field("ErrorMsg")));
        }
    }
}
