/*
 * Tests the SyleLioAuthServiceU2F.svc door with a U2F key held in memory. SoftKey keeps a P-256
 * key pair, a random 32-byte handle and a counter, and builds the raw U2F registration and sign-in
 * messages together with the client data the server checks them against. The first test registers
 * two keys for one user through paired init and finish calls, signs in with one of them, and
 * deletes both. The second covers ValidateU2FUser's administrator rule, an OTP read back from the
 * database and validated, and a push request answered with ApprovePush.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Xunit;
using static VelraVio.Soap.Tests.Soap;

namespace VelraVio.Soap.Tests
{
    /// <summary>SyleLioAuthServiceU2F.svc: its 13 operations, with a software U2F key.</summary>
    public class U2FTests
    {
        const string Path = "AuthServer/SyleLioAuthServiceU2F.svc";

        static XElement Call(string op, params (string, object)[] args) => Wcf(Path, "ISyleLioAuthServiceU2F", op, args);

        /// <summary>
        /// Base64url without padding. For example, a 32-byte handle gives 44 Base64 characters with
        /// one '=', stripped to 43.
        /// </summary>
        static string B64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>
        /// Uses lower-case names and returns the new DeviceId. The password is "Pw-" plus the
        /// login, as ValidateU2FUser uses it later.
        /// </summary>
        static string AddUser(string login) => Call("AddU2FUser", Creds().With(("firstName", "Cy"), ("lastName", "Do"), ("loginName", login),
            ("loginPassword", "Pw-" + login), ("email", login + "@example.org"), ("mobilePhone", "+15555550125"), ("onlyAddDevice", false),
            ("notificationMethod", 0))).Ok().Field("DeviceId");

        /// <summary>A U2F key: registers itself for a challenge and signs sign-in challenges (counter goes up).</summary>
        sealed class SoftKey
        {
            readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            readonly byte[] _handle = RandomNumberGenerator.GetBytes(32);
            /// <summary>
            /// Starts at 0 and is incremented before each signature, so the first sign-in reports
            /// counter 1.
            /// </summary>
            int _counter;
            public string Handle => B64Url(_handle);

            /// <summary>
            /// The same string is sent as browser data and hashed into the signed bytes, so the
            /// server can check one against the other.
            /// </summary>
            static string Client(string type, string challenge, string origin) =>
                B64Url(Encoding.UTF8.GetBytes($"{{\"typ\":\"{type}\",\"challenge\":\"{challenge}\",\"origin\":\"{origin}\"}}"));

            public (string Registration, string Client) Register(string appId, string challenge)
            {
                var p = _key.ExportParameters(false);
                // Uncompressed point: 0x04 followed by X and Y, 65 bytes for P-256.
                byte[] pub = new byte[] { 4 }.Concat(p.Q.X).Concat(p.Q.Y).ToArray();
                string client = Client("navigator.id.finishEnrollment", challenge, appId);
                // The attestation certificate is self-signed with the key itself and valid from a
                // day ago to a day ahead. Only its DER bytes are used.
                byte[] cert = new CertificateRequest("CN=Soft U2F", _key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)).RawData;
                // The registration signature covers 0x00, the SHA-256 of appId, the SHA-256 of the
                // decoded client data, the handle and the public key, in U2F's order.
                byte[] signed = new byte[] { 0 }.Concat(SHA256.HashData(Encoding.UTF8.GetBytes(appId))).Concat(SHA256.HashData(Convert.FromBase64String(ToB64(client))))
                    .Concat(_handle).Concat(pub).ToArray();
                byte[] sig = _key.SignData(signed, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
                // Registration response: 0x05, public key, handle length (32), handle,
                // certificate, then signature.
                return (B64Url(new byte[] { 5 }.Concat(pub).Append((byte)_handle.Length).Concat(_handle).Concat(cert).Concat(sig).ToArray()), client);
            }

            public (string Signature, string Client) Sign(string appId, string challenge)
            {
                string client = Client("navigator.id.getAssertion", challenge, appId);
                // Byte 0x01 is the user-presence flag, followed by the counter reversed to
                // big-endian on a little-endian host. For the first call this gives 01 00 00 00
                // 01.
                byte[] head = new byte[] { 1 }.Concat(BitConverter.GetBytes(++_counter).Reverse()).ToArray();
                // The sign-in signature covers the appId hash, the flag and counter bytes, then
                // the client data hash.
                byte[] signed = SHA256.HashData(Encoding.UTF8.GetBytes(appId)).Concat(head).Concat(SHA256.HashData(Convert.FromBase64String(ToB64(client)))).ToArray();
                return (B64Url(head.Concat(_key.SignData(signed, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)).ToArray()), client);
            }

            static string ToB64(string b64Url)
            {
                var s = b64Url.Replace('-', '+').Replace('_', '/');
                // Turns Base64url back into padded Base64. A 43-character string gets (4 - 3) % 4
                // = 1 '='; a 44-character one gets none.
                return s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
            }
        }

        [Fact]
        public void FacetsKeysRegisteredSignedAndDeleted()
        {
            // A per-login appId keeps this run's facets and keys apart from other runs.
            string login = NewLogin("u2f"), appId = "https://" + login + ".example.org";
            AddUser(login);
            // The facet row is written straight into the system tenant (Partner Id 1), and
            // GetFacetU2FList reads it back from its string element.
            Scalar("INSERT INTO FIDOFacetList (AppId, `Facet App`, `Fido Type`, `Partner Id`) VALUES (@a, 'android:apk-key-hash:abc', 0, 1)", ("@a", appId));
            Assert.Equal("android:apk-key-hash:abc", Call("GetFacetU2FList", Creds().With(("appId", appId))).Ok().Field("string"));

            var user = Creds().With(("authServerPartnerUserLoginName", login));
            var keys = new[] { new SoftKey(), new SoftKey() };
            foreach (var key in keys)
            {
                // Each key gets its own init call, with its own challenge and session id.
                var init = Call("EnrollAppU2FInit", user.With(("appId", appId))).Ok();
                var (registration, client) = key.Register(appId, init.Field("ChallengeB64Hash"));
                Call("EnrollAppU2F", user.With(("securityKeyName", "key"), ("b64RegistrationData", registration), ("b64SessionId", init.Field("SessionIDB64")),
                    ("b64BrowserData", client), ("version", "U2F_V2"))).Ok();
            }

            // Sign-in init returns one entry per registered key, hence two.
            var challenges = Call("SignAppU2FInit", Creds().With(("appId", appId), ("authServerPartnerUserLoginName", login))).Ok()
                .Descendants().Where(e => e.Name.LocalName == "AuthServerU2FResponseSignData").ToList();
            Assert.Equal(2, challenges.Count);
            // Picks key 0's entry by handle, because its challenge and session id must go with key
            // 0's signature.
            var mine = challenges.Single(c => c.Field("KeyHandleB64") == keys[0].Handle);
            var (signature, signClient) = keys[0].Sign(appId, mine.Field("ChallengeB64"));
            Call("SignAppU2F", user.With(("b64SessionId", mine.Field("SessionIDB64")), ("b64BrowserData", signClient), ("b64SignData", signature))).Ok();

            // Deletes by handle (keyIdentifierType 0), then deletes the rest. No DeviceFIDOApp
            // rows remain for the user.
            Call("DeleteSecurityKey", user.With(("appId", appId), ("keyIdentifier", keys[0].Handle), ("keyIdentifierType", 0))).Ok();
            Call("DeleteAllSecurityKeys", user.With(("appId", appId))).Ok();
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM DeviceFIDOApp f JOIN PartnerUser u ON u.Id = f.`Partner User Id` WHERE u.`Login Name` = @l", ("@l", login))));
        }

        [Fact]
        public void AdminValidatedOtpSentAndPushAnswered()
        {
            string login = NewLogin("u2fotp");
            Assert.False(string.IsNullOrEmpty(AddUser(login)));
            PasswordNotExpired(login);
            var user = Creds().With(("authServerPartnerUserLoginName", login));
            // only a portal administrator passes ValidateU2FUser
            Assert.Equal(9130, Call("ValidateU2FUser", user.With(("authServerPartnerUserPassword", "Pw-" + login))).Code());
            // With Admin Privilege 'Y', the same call passes.
            Scalar("UPDATE PartnerUser SET `Admin Privilege` = 'Y' WHERE `Login Name` = @l", ("@l", login));
            Call("ValidateU2FUser", user.With(("authServerPartnerUserPassword", "Pw-" + login))).Ok();

            Call("SendOTP", user.With(("deliveryMethod", 0))).Ok();
            // Reads the delivered code from Device.SendOTP and validates it with authOtp.
            var code = (string)Scalar("SELECT d.SendOTP FROM Device d JOIN PartnerUser u ON u.Id = d.`Assigned Partner User Id` WHERE u.`Login Name` = @l", ("@l", login));
            Call("ValidateOTP", user.With(("authOtp", code))).Ok();

            string request = Call("SendPushMessage", user.With(("deliveryMethod", 0), ("appName", "VPN"), ("account", login), ("reason", "Login"),
                ("relyingPartyUrl", "vpn.example.org"))).Ok().Field("AuthnUserReqId");
            // Before ApprovePush clears the Push Token, the poll returns 9116.
            Assert.Equal(9116, Call("IsUserPushAuthenticated", user.With(("authnReqId", request))).Code());
            ApprovePush(login);
            Call("IsUserPushAuthenticated", user.With(("authnReqId", request))).Ok();
        }
    }
}
