using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;

namespace SyleLioClassLib
{
    /// <summary>
    /// U2F security keys ([DeviceFIDOApp]): State -1 = a registered key (public key in
    /// AppIdECC256PublicCertB64, last counter), State 0 = a registration waiting for the key's
    /// answer. A challenge and its session id are kept on the row until answered.
    /// </summary>
    public partial class AuthServerApi
    {
        public const string U2FVersion = "U2F_V2";

        /// <summary>Base64url of the bytes, without padding.</summary>
        public static string B64Url(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>The bytes of base64url text (padded or not).</summary>
        public static byte[] FromB64Url(string value)
        {
            // back to base64, padded to whole blocks
            string base64 = (value ?? string.Empty).Trim().Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }

        private static byte[] Sha256(byte[] data)
        {
            using (SHA256 hash = SHA256.Create())
            {
                return hash.ComputeHash(data);
            }
        }

        private static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(part => part).ToArray();
        }

        /// <summary>Checks an ECDSA (SHA-256) signature of the data.</summary>
        private static bool VerifyEcdsa(AsymmetricKeyParameter key, byte[] data, byte[] signature)
        {
            ISigner signer = SignerUtilities.GetSigner("SHA-256withECDSA");
            signer.Init(false, key);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(signature);
        }

        /// <summary>The P-256 public key of a registered key (its uncompressed point).</summary>
        private static ECPublicKeyParameters UserPublicKey(byte[] point)
        {
            X9ECParameters curve = ECNamedCurveTable.GetByName("secp256r1");
            return new ECPublicKeyParameters(curve.Curve.DecodePoint(point), new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H));
        }

        /// <summary>Reads the browser's client data (base64url JSON) and checks its type and challenge.</summary>
        private bool CheckClientData(string clientData, string type, string challenge, out byte[] clientBytes)
        {
            clientBytes = null;
            try
            {
                clientBytes = FromB64Url(clientData);
                JObject json = JObject.Parse(Encoding.UTF8.GetString(clientBytes));
                if ((string)json["typ"] != type)
                {
                    return Fail(AuditResultCode.U2FSignatureInvalid, "Client data of the wrong type");
                }

                if ((string)json["challenge"] != challenge)
                {
                    return Fail(AuditResultCode.U2FSignatureInvalid, "Client data for another challenge");
                }

                return true;
            }
            catch (Exception ex)
            {
                return Fail(AuditResultCode.U2FSignatureInvalid, "Client data unreadable: " + ex.Message);
            }
        }

        /// <summary>The user's registered keys (for appId, when one is given).</summary>
        protected List<TableDeviceFIDOApp> UserKeys(Connection conn, TablePartnerUser user, string appId)
        {
            string appIdFilter = null;
            if (!appId.IsNullOrEmpty())
            {
                appIdFilter = appId;
            }
            return RowMapper.All<TableDeviceFIDOApp>(conn.Select("SELECT * FROM [DeviceFIDOApp] WHERE [Partner User Id]=@p0 AND [State]=-1 AND (@p1 IS NULL OR [AppId Friendly Name]=@p1) ORDER BY [Id]",
                user.Id, appIdFilter));
        }

        /// <summary>Starts registering a key: a new challenge (returned row); existing lists the user's registered keys.</summary>
        public TableDeviceFIDOApp EnrollAppU2FInit(Connection conn, TablePartner partner, string userLogin, string appId, ref List<TableDeviceFIDOApp> existing)
        {
            ClearError();
            TablePartnerUser user = RequireUser(conn, partner, userLogin);
            if (user == null)
            {
                return null;
            }

            // the pending registration: a new challenge and the session id the answer comes back with
            TableDeviceFIDOApp row = new TableDeviceFIDOApp
            {
                PartnerId = partner.Id,
                PartnerUserId = user.Id,
                AppIdFriendlyName = appId,
                Version = U2FVersion,
                State = 0,
                ChallengeHashB64 = B64Url(Encoding.ASCII.GetBytes(NewId(32))),
                SessionIdB64 = NewId()
            };
            row.Id = conn.Insert("INSERT INTO [DeviceFIDOApp] ([Partner Id],[Partner User Id],[AppId Friendly Name],[Version],[SessionIdB64],[State],[ChallengeHashB64],[Last Update Date],[Last Counter]) VALUES (@p0,@p1,@p2,@p3,@p4,0,@p5,NOW(),0)",
                row.PartnerId, row.PartnerUserId, appId, U2FVersion, row.SessionIdB64, row.ChallengeHashB64);
            // the keys already registered, so the browser does not register one twice
            existing = UserKeys(conn, user, appId);
            return row;
        }

        /// <summary>
        /// Finishes a registration: checks the client data against the pending challenge and the
        /// attestation signature over (0, SHA256(appId), SHA256(clientData), key handle, public key);
        /// an empty appId is the one the registration was started for.
        /// </summary>
        public bool EnrollAppU2F(Connection conn, TablePartner partner, string userLogin, string appId, string securityLevel, string registrationData,
            string sessionId, string clientData, string version)
        {
            ClearError();
            TablePartnerUser user = RequireUser(conn, partner, userLogin);
            if (user == null)
            {
                return Audit(conn, AuditAction.EnrollAppFido2, false, partner, null, "U2F registration");
            }

            // the registration this answer is for
            TableDeviceFIDOApp pending = RowMapper.First<TableDeviceFIDOApp>(conn.Select("SELECT * FROM [DeviceFIDOApp] WHERE [SessionIdB64]=@p0 AND [Partner User Id]=@p1 AND [State]=0", sessionId, user.Id));
            if (pending == null)
            {
                return Audit(conn, AuditAction.EnrollAppFido2, Fail(AuditResultCode.SessionTokenInvalid, "No registration pending for this session"), partner, user, "U2F registration");
            }

            // the browser's client data must carry that challenge
            byte[] clientBytes;
            if (!CheckClientData(clientData, "navigator.id.finishEnrollment", pending.ChallengeHashB64, out clientBytes))
            {
                return Audit(conn, AuditAction.EnrollAppFido2, false, partner, user, "U2F registration");
            }

            if (appId.IsNullOrEmpty())
            {
                appId = pending.AppIdFriendlyName ?? string.Empty;
            }

            try
            {
                // the key's answer: 0x05, public key, key handle, attestation certificate, signature
                byte[] data = FromB64Url(registrationData);
                if (data.Length < 67 || data[0] != 0x05)
                {
                    return Audit(conn, AuditAction.EnrollAppFido2, Fail(AuditResultCode.U2FSignatureInvalid, "Registration data malformed"), partner, user, "U2F registration");
                }

                byte[] publicKey = data.Skip(1).Take(65).ToArray();
                int handleLength = data[66];
                byte[] keyHandle = data.Skip(67).Take(handleLength).ToArray();
                byte[] rest = data.Skip(67 + handleLength).ToArray();
                int certificateLength = CertificateLength(rest);
                byte[] certificateBytes = rest.Take(certificateLength).ToArray();
                byte[] signature = rest.Skip(certificateLength).ToArray();

                // the attestation certificate's key signed the registration
                X509Certificate certificate = new X509CertificateParser().ReadCertificate(certificateBytes);
                byte[] signed = Concat(new byte[] { 0 }, Sha256(Encoding.UTF8.GetBytes(appId)), Sha256(clientBytes), keyHandle, publicKey);
                if (!VerifyEcdsa(certificate.GetPublicKey(), signed, signature))
                {
                    return Audit(conn, AuditAction.EnrollAppFido2, Fail(AuditResultCode.U2FSignatureInvalid, "Attestation signature invalid"), partner, user, "U2F registration");
                }

                // the key is registered
                conn.Execute("UPDATE [DeviceFIDOApp] SET [State]=-1, [KeyHandleB64]=@p0, [AppIdECC256PublicCertB64]=@p1, [AttestationDERCert]=@p2, [AppIdHashB64]=@p3, [Version]=@p4, [SessionIdB64]=NULL, [ChallengeHashB64]=NULL, [Last Update Date]=NOW(), [Supported Transports]='usb' WHERE [Id]=@p5",
                    B64Url(keyHandle), B64Url(publicKey), Convert.ToBase64String(certificateBytes), B64Url(Sha256(Encoding.UTF8.GetBytes(appId))), version ?? U2FVersion, pending.Id);
                return Audit(conn, AuditAction.EnrollAppFido2, true, partner, user, "Security key registered");
            }
            catch (Exception ex)
            {
                return Audit(conn, AuditAction.EnrollAppFido2, Fail(AuditResultCode.U2FSignatureInvalid, "Registration data invalid: " + ex.Message), partner, user, "U2F registration");
            }
        }

        /// <summary>Length of the DER certificate at the start of data (SEQUENCE with definite length).</summary>
        private static int CertificateLength(byte[] data)
        {
            // a short form length is the byte itself
            int lengthByte = data[1];
            if (lengthByte < 0x80)
            {
                return lengthByte + 2;
            }

            // a long form length is in the count bytes that follow
            int count = lengthByte & 0x7f;
            int value = 0;
            for (int index = 0; index < count; index++)
            {
                value = (value << 8) | data[2 + index];
            }

            return value + 2 + count;
        }

        /// <summary>Starts a sign-in with a key of the user named by login.</summary>
        public List<TableDeviceFIDOApp> ValidateAppU2FInit(Connection conn, TablePartner partner, string appId, string userLogin)
        {
            return ValidateAppU2FInit(conn, partner, appId, userLogin, null);
        }

        /// <summary>Starts a sign-in with a key: each registered key gets a new challenge and session id.</summary>
        public List<TableDeviceFIDOApp> ValidateAppU2FInit(Connection conn, TablePartner partner, string appId, string userLogin, string userPrincipalName)
        {
            ClearError();
            // the user, by login or else by principal name
            string name = userLogin;
            if (name.IsNullOrEmpty())
            {
                name = userPrincipalName;
            }
            TablePartnerUser user = RequireUser(conn, partner, name);
            if (user == null)
            {
                return null;
            }

            // the user's keys for the app, else all the user's keys
            List<TableDeviceFIDOApp> keys = UserKeys(conn, user, appId);
            if (keys.Count == 0)
            {
                keys = UserKeys(conn, user, null);
            }

            // a new challenge and session id for each key
            foreach (TableDeviceFIDOApp key in keys)
            {
                key.ChallengeHashB64 = B64Url(Encoding.ASCII.GetBytes(NewId(32)));
                key.SessionIdB64 = NewId();
                conn.Execute("UPDATE [DeviceFIDOApp] SET [ChallengeHashB64]=@p0, [SessionIdB64]=@p1 WHERE [Id]=@p2", key.ChallengeHashB64, key.SessionIdB64, key.Id);
            }
            return keys;
        }

        /// <summary>
        /// Checks a key's answer: user presence, the signature over (SHA256(appId), presence,
        /// counter, SHA256(clientData)) with the registered public key, and a counter higher than
        /// the last one seen (a lower one means a cloned key).
        /// </summary>
        public bool ValidateAppU2F(Connection conn, TablePartner partner, string userLogin, string sessionId, string clientData, string signatureData)
        {
            ClearError();
            TablePartnerUser user = RequireUser(conn, partner, userLogin);
            if (user == null)
            {
                return Audit(conn, AuditAction.ValidateAppFido2, false, partner, null, "U2F sign");
            }

            // the key the sign-in was started for
            TableDeviceFIDOApp key = RowMapper.First<TableDeviceFIDOApp>(conn.Select("SELECT * FROM [DeviceFIDOApp] WHERE [SessionIdB64]=@p0 AND [Partner User Id]=@p1 AND [State]=-1", sessionId, user.Id));
            if (key == null)
            {
                return Audit(conn, AuditAction.ValidateAppFido2, Fail(AuditResultCode.SessionTokenInvalid, "No sign-in pending for this session"), partner, user, "U2F sign");
            }

            // the browser's client data must carry its challenge
            byte[] clientBytes;
            if (!CheckClientData(clientData, "navigator.id.getAssertion", key.ChallengeHashB64, out clientBytes))
            {
                return Audit(conn, AuditAction.ValidateAppFido2, false, partner, user, "U2F sign");
            }

            try
            {
                // the key's answer: presence flag, counter, signature
                byte[] data = FromB64Url(signatureData);
                if (data.Length < 6 || (data[0] & 1) == 0)
                {
                    return Audit(conn, AuditAction.ValidateAppFido2, Fail(AuditResultCode.U2FNoUserPresence, "User presence not confirmed"), partner, user, "U2F sign");
                }

                // signed with the registered key
                long counter = ((long)data[1] << 24) | ((long)data[2] << 16) | ((long)data[3] << 8) | data[4];
                byte[] signed = Concat(Sha256(Encoding.UTF8.GetBytes(key.AppIdFriendlyName ?? string.Empty)), data.Take(5).ToArray(), Sha256(clientBytes));
                if (!VerifyEcdsa(UserPublicKey(FromB64Url(key.AppIdECC256PublicCertB64)), signed, data.Skip(5).ToArray()))
                {
                    return Audit(conn, AuditAction.ValidateAppFido2, Fail(AuditResultCode.U2FSignatureInvalid, "Signature invalid"), partner, user, "U2F sign");
                }

                // a counter that did not rise means a copy of the key
                if (counter <= key.LastCounter)
                {
                    return Audit(conn, AuditAction.ValidateAppFido2, Fail(AuditResultCode.U2FCounterInvalid, "Counter did not increase: the key may be cloned"), partner, user, "U2F sign");
                }

                // the counter seen; the challenge is used up
                conn.Execute("UPDATE [DeviceFIDOApp] SET [Last Counter]=@p0, [SessionIdB64]=NULL, [ChallengeHashB64]=NULL, [Last Update Date]=NOW() WHERE [Id]=@p1", counter, key.Id);
                return Audit(conn, AuditAction.ValidateAppFido2, true, partner, user, "Security key sign-in");
            }
            catch (Exception ex)
            {
                return Audit(conn, AuditAction.ValidateAppFido2, Fail(AuditResultCode.U2FSignatureInvalid, "Signature data invalid: " + ex.Message), partner, user, "U2F sign");
            }
        }

        /// <summary>Deletes every key of the user for appId.</summary>
        public bool DeleteSecurityKey(Connection conn, string loginName, string password, string userLogin, string appId)
        {
            return DeleteSecurityKey(conn, loginName, password, userLogin, appId, null, DeleteSecurityKeyIndicatorEnum.All);
        }

        /// <summary>Deletes the one key of the user that keyName names (by key handle or public key), or with All every key of the user (for appId where one is given).</summary>
        public bool DeleteSecurityKey(Connection conn, string loginName, string password, string userLogin, string appId, string keyName, DeleteSecurityKeyIndicatorEnum indicator)
        {
            TablePartner partner = IsApiRequestAuthorized(conn, loginName, password, ApiPermissionsEnum.DeleteKeyU2F | ApiPermissionsEnum.FidoDataApi, AuditAction.DeleteKeyU2F);
            if (partner == null)
            {
                return false;
            }

            TablePartnerUser user = RequireUser(conn, partner, userLogin);
            if (user == null)
            {
                return Audit(conn, AuditAction.DeleteKeyU2F, false, partner, null, "Delete security key");
            }

            int deleted;
            if (indicator == DeleteSecurityKeyIndicatorEnum.All)
            {
                // every key of the user, for the app when one is given
                string appIdFilter = null;
                if (!appId.IsNullOrEmpty())
                {
                    appIdFilter = appId;
                }
                deleted = conn.Execute("DELETE FROM [DeviceFIDOApp] WHERE [Partner User Id]=@p0 AND (@p1 IS NULL OR [AppId Friendly Name]=@p1)", user.Id, appIdFilter);
            }
            else
            {
                // the one key named by its public key or key handle
                string column = "[KeyHandleB64]";
                if (indicator == DeleteSecurityKeyIndicatorEnum.PublicKey)
                {
                    column = "[AppIdECC256PublicCertB64]";
                }
                deleted = conn.Execute("DELETE FROM [DeviceFIDOApp] WHERE [Partner User Id]=@p0 AND " + column + "=@p1", user.Id, keyName);
            }
            if (deleted == 0)
            {
                return Audit(conn, AuditAction.DeleteKeyU2F, Fail(AuditResultCode.NoDevicesDefined, "No such security key"), partner, user, "Delete security key");
            }

            return Audit(conn, AuditAction.DeleteKeyU2F, true, partner, user, deleted + " security key(s) deleted");
        }

        /// <summary>Deletes the tenant's registrations never finished (pending over a day).</summary>
        public bool DeleteStaleKeys(int partnerId)
        {
            ClearError();
            Connection conn = new Connection();
            try
            {
                if (!conn.Connect(false))
                {
                    return Fail(AuditResultCode.DatabaseError, conn.GetLastError());
                }

                conn.Execute("DELETE FROM [DeviceFIDOApp] WHERE [Partner Id]=@p0 AND [State]=0 AND [Last Update Date] < @p1", partnerId, DateTime.Now.AddDays(-1));
                return true;
            }
            finally
            {
                conn.CloseConnection();
            }
        }
    }
}
