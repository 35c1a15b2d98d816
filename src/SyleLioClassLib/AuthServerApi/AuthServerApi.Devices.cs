using System;
using System.Data;
using System.Linq;
using System.Text;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;

namespace SyleLioClassLib
{
    /// <summary>Session tokens, tokens (devices) and their provisioning to the mobile app.</summary>
    public partial class AuthServerApi
    {
        // ---- session tokens -------------------------------------------------------------

        /// <summary>Checks the user's password and creates a session token valid for minutes (null when refused).</summary>
        public TablePartnerUserSSOActivation CreateSessionToken(Connection conn, TablePartner partner, string userLogin, string password, short minutes,
            SecureSSOSessionTokenTypeEnum tokenType, string ipAddress)
        {
            // the user's password
            TablePartnerUser user = ValidateUser(conn, partner, userLogin, password);
            if (user == null)
            {
                return null;
            }

            // the session, 30 minutes when no time is given
            short sessionMinutes = minutes > 0 ? minutes : (short)30;
            TablePartnerUserSSOActivation session = new InterfacePartnerUserSsoActivation().CreateSecureSsoSession(conn, partner.Id, user.Id, sessionMinutes, tokenType, ipAddress, user.LoginName);
            Audit(conn, AuditAction.CreateSessionToken, true, partner, user, "Session token created");
            return session;
        }

        /// <summary>The tenant's session of the token (of the user named, when one is).</summary>
        protected TablePartnerUserSSOActivation SessionOf(Connection conn, TablePartner partner, string userLogin, string token)
        {
            // the session must be the tenant's
            TablePartnerUserSSOActivation session = new InterfacePartnerUserSsoActivation().FindAccountByMobileSessionToken(conn, token);
            if (session == null || session.PartnerId != partner.Id)
            {
                return Fail<TablePartnerUserSSOActivation>(AuditResultCode.SessionTokenInvalid, "Unknown session token");
            }

            // and the user's, when a user is named
            if (!userLogin.IsNullOrEmpty())
            {
                TablePartnerUser user = LoadUser(conn, partner, userLogin);
                if (user == null || user.Id != session.PartnerUserId)
                {
                    return Fail<TablePartnerUserSSOActivation>(AuditResultCode.SessionTokenInvalid, "The session token belongs to another user");
                }
            }
            return session;
        }

        /// <summary>A session token is valid while not expired; a one-time token is used up by this check.</summary>
        public bool IsSessionTokenValidBySessionTokenId(Connection conn, TablePartner partner, string userLogin, string token, string ipAddress)
        {
            ClearError();
            TablePartnerUserSSOActivation session = SessionOf(conn, partner, userLogin, token);
            if (session == null)
            {
                return false;
            }

            if (!session.SessionTokenExpiration.HasValue || session.SessionTokenExpiration.Value < DateTime.Now)
            {
                return Fail(AuditResultCode.SessionTokenInvalid, "The session token has expired");
            }

            // a one-time token expires now
            if (session.SessionTokenType == (short)SecureSSOSessionTokenTypeEnum.OneTime)
            {
                conn.Execute("UPDATE [PartnerUserSSOActivation] SET [Session Token Expiration]=NOW() WHERE [Id]=@p0", session.Id);
            }

            return true;
        }

        /// <summary>Ends a session token: it expires now.</summary>
        public bool ExpireTokenSession(Connection conn, TablePartner partner, string userLogin, string token, string ipAddress)
        {
            ClearError();
            TablePartnerUserSSOActivation session = SessionOf(conn, partner, userLogin, token);
            if (session == null)
            {
                return Audit(conn, AuditAction.ExpireSessionToken, false, partner, null, "Expire session token");
            }

            conn.Execute("UPDATE [PartnerUserSSOActivation] SET [Session Token Expiration]=NOW() WHERE [Id]=@p0", session.Id);
            return Audit(conn, AuditAction.ExpireSessionToken, true, partner, null, "Session token expired");
        }

        /// <summary>Deletes a session token's row.</summary>
        public bool DeleteTokenSession(Connection conn, TablePartner partner, string userLogin, string token)
        {
            ClearError();
            TablePartnerUserSSOActivation session = SessionOf(conn, partner, userLogin, token);
            if (session == null)
            {
                return Audit(conn, AuditAction.ExpireSessionToken, false, partner, null, "Delete session token");
            }

            conn.Execute("DELETE FROM [PartnerUserSSOActivation] WHERE [Id]=@p0", session.Id);
            return Audit(conn, AuditAction.ExpireSessionToken, true, partner, null, "Session token deleted");
        }

        /// <summary>The account a (still valid) mobile session token belongs to.</summary>
        public TablePartnerUserSSOActivation FindAccount(Connection conn, string token)
        {
            ClearError();
            TablePartnerUserSSOActivation session = new InterfacePartnerUserSsoActivation().FindAccountByMobileSessionToken(conn, token);
            if (session == null || (session.SessionTokenExpiration.HasValue && session.SessionTokenExpiration.Value < DateTime.Now))
            {
                return Fail<TablePartnerUserSSOActivation>(AuditResultCode.SessionTokenInvalid, "Unknown or expired session token");
            }

            return session;
        }

        // ---- tokens -----------------------------------------------------------------------

        /// <summary>The tenant's token with this [Unique Identifier].</summary>
        public TableDevice FindDeviceByUniqueId(Connection conn, TablePartner partner, string uniqueId)
        {
            ClearError();
            TableDevice device = RowMapper.First<TableDevice>(conn.Select("SELECT * FROM [Device] WHERE [Unique Identifier]=@p0 AND [Partner Id]=@p1", uniqueId, partner.Id));
            if (device == null)
            {
                Fail(AuditResultCode.DeviceInvalid, "Invalid TokenID");
            }

            Audit(conn, AuditAction.FindDevice, device != null, partner, null, "Find device");
            return device;
        }

        /// <summary>The tenant's token with this serial number, for an API key that may find tokens.</summary>
        public TableDevice GetDeviceInfo(Connection conn, string loginName, string password, string printedSerialNumber)
        {
            TablePartner partner = IsApiRequestAuthorized(conn, loginName, password, ApiPermissionsEnum.FindDevice, AuditAction.FindDevice);
            if (partner == null)
            {
                return null;
            }

            TableDevice device = FindDevice(conn, partner.Id, printedSerialNumber);
            if (device == null)
            {
                Fail(AuditResultCode.DeviceInvalid, "Token not found: " + printedSerialNumber);
            }

            return device;
        }

        /// <summary>Deletes a token (of the user, when one is named) with its push and security key rows.</summary>
        public bool DeleteDevice(Connection conn, string loginName, string password, string userLogin, string printedSerialNumber)
        {
            TablePartner partner = IsApiRequestAuthorized(conn, loginName, password, ApiPermissionsEnum.DeleteDevice, AuditAction.DeleteDevice);
            if (partner == null)
            {
                return false;
            }

            // the token, which must be the user's when a user is named
            TableDevice device = FindDevice(conn, partner.Id, printedSerialNumber);
            TablePartnerUser user = null;
            if (!userLogin.IsNullOrEmpty())
            {
                user = RequireUser(conn, partner, userLogin);
            }
            if (device == null || (user != null && device.AssignedPartnerUserId != user.Id))
            {
                return Audit(conn, AuditAction.DeleteDevice, Fail(AuditResultCode.DeviceInvalid, "Token not found: " + printedSerialNumber), partner, user, "Delete token");
            }

            // the rows that name the token go with it
            conn.Execute("DELETE FROM [MobilePushNotification] WHERE [Device Id]=@p0", device.Id);
            conn.Execute("DELETE FROM [DeviceFIDOApp] WHERE [Device Id]=@p0", device.Id);
            conn.Execute("DELETE FROM [Device] WHERE [Id]=@p0", device.Id);
            return Audit(conn, AuditAction.DeleteDevice, true, partner, user, "Token deleted " + printedSerialNumber);
        }

        /// <summary>Assigns a token to the user (force: even when assigned to another) or unassigns it.</summary>
        public bool DeviceAssignment(Connection conn, TablePartner partner, string userLogin, string printedSerialNumber, bool assign, bool force)
        {
            ClearError();
            TablePartnerUser user = RequireUser(conn, partner, userLogin);
            TableDevice device = FindDevice(conn, partner.Id, printedSerialNumber);
            if (user == null)
            {
                return Audit(conn, AuditAction.AssignDevice, false, partner, null, "Assign token");
            }

            if (device == null)
            {
                return Audit(conn, AuditAction.AssignDevice, Fail(AuditResultCode.DeviceInvalid, "Token not found: " + printedSerialNumber), partner, user, "Assign token");
            }

            // assigning takes a token of no user (or, with force, of another); unassigning only the user's own
            if (assign)
            {
                if (device.AssignedPartnerUserId.HasValue && device.AssignedPartnerUserId != user.Id && !force)
                {
                    return Audit(conn, AuditAction.AssignDevice, Fail(AuditResultCode.DeviceInvalid, "The token is assigned to another user"), partner, user, "Assign token");
                }

                conn.Execute("UPDATE [Device] SET [Assigned Partner User Id]=@p0 WHERE [Id]=@p1", user.Id, device.Id);
            }
            else
            {
                if (device.AssignedPartnerUserId != user.Id)
                {
                    return Audit(conn, AuditAction.AssignDevice, Fail(AuditResultCode.DeviceInvalid, "The token is not assigned to this user"), partner, user, "Unassign token");
                }

                conn.Execute("UPDATE [Device] SET [Assigned Partner User Id]=NULL WHERE [Id]=@p0", device.Id);
            }
            return Audit(conn, AuditAction.AssignDevice, true, partner, user, (assign ? "Token assigned " : "Token unassigned ") + printedSerialNumber);
        }

        /// <summary>Enables or disables one of the user's tokens ([Status] 0/1); enabling also clears its failure count.</summary>
        public bool DeviceStatusUpdate(Connection conn, TablePartner partner, string userLogin, string printedSerialNumber, bool disable)
        {
            ClearError();
            TablePartnerUser user = RequireUser(conn, partner, userLogin);
            if (user == null)
            {
                return Audit(conn, AuditAction.UpdateDeviceStatus, false, partner, null, "Token status");
            }

            // the user's token by serial number or unique id
            TableDevice device = UserDevices(conn, user).FirstOrDefault(candidate => candidate.PrintedSerialNumber == printedSerialNumber || candidate.UniqueIdentifier == printedSerialNumber);
            if (device == null)
            {
                return Audit(conn, AuditAction.UpdateDeviceStatus, Fail(AuditResultCode.DeviceInvalid, "Token not found: " + printedSerialNumber), partner, user, "Token status");
            }

            // the new status; enabling clears the failures
            conn.Execute("UPDATE [Device] SET [Status]=@p0, [Failed OTP Requests]=CASE WHEN @p0=0 THEN 0 ELSE [Failed OTP Requests] END WHERE [Id]=@p1", disable ? 1 : 0, device.Id);
            return Audit(conn, AuditAction.UpdateDeviceStatus, true, partner, user, (disable ? "Token disabled " : "Token enabled ") + printedSerialNumber);
        }

        /// <summary>Names a security key of the tenant (of the user, when partnerUserId is not 0), on a connection of its own.</summary>
        public bool UpdateFIDODeviceUserDefinedName(int partnerId, int partnerUserId, int deviceFidoAppId, string name)
        {
            ClearError();
            Connection conn = new Connection();
            try
            {
                if (!conn.Connect(false))
                {
                    return Fail(AuditResultCode.DatabaseError, conn.GetLastError());
                }

                // the key's new name
                int changed = conn.Execute("UPDATE [DeviceFIDOApp] SET [User Defined Name]=@p0 WHERE [Id]=@p1 AND [Partner Id]=@p2 AND (@p3=0 OR [Partner User Id]=@p3)",
                    name, deviceFidoAppId, partnerId, partnerUserId);
                return changed > 0 || Fail(AuditResultCode.DeviceInvalid, "Security key not found");
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        // ---- provisioning --------------------------------------------------------------

        /// <summary>The mobile app's account data a provisioning returns.</summary>
        public class ProvisionMobile
        {
            public string Username { get; set; }
            public string Account { get; set; }
            public string RelyingParty { get; set; }
            public string ProvisionToken { get; set; }
            public bool Exportable { get; set; }
            public MobileUsage MobileUsage { get; set; }
        }

        /// <summary>The activation link of a token (Authorization.ServerURL is the AuthServer folder's URL): the app opens it to provision the token.</summary>
        protected static string ActivationLink(TableDevice device, string serverEndpoint)
        {
            // the endpoint given, else the AuthServer folder's URL
            string server = serverEndpoint;
            if (server.IsNullOrEmpty())
            {
                server = SyleLioConfiguration.AuthorizationServerUrl ?? string.Empty;
            }
            return server.TrimEnd('/') + "/ProvisionDevice.aspx?DID=" + device.UniqueIdentifier.UrlEncode();
        }

        /// <summary>
        /// The mobile app provisions a token: the user's login and activation code (the token's
        /// [PIN], or else the user's password), the token's [Unique Identifier] (deviceId) and the
        /// phone's id. With isPush and a push token the phone is registered for push
        /// ([MobilePushNotification]: pushToken, apnsTopic, pushType, deviceName, relying party).
        /// </summary>
        public TableDevice ProvisionDevice(Connection conn, string userLogin, string activationCode, string deviceId, string physicalDeviceId, bool isPush,
            string pushToken, string apnsTopic, int pushType, string deviceName, string relyingPartyDomain, out ProvisionMobile provisionMobile)
        {
            ClearError();
            provisionMobile = null;
            // the token, given to a user
            TableDevice device = FindDevice(conn, null, deviceId);
            if (device == null || !device.AssignedPartnerUserId.HasValue)
            {
                return Fail<TableDevice>(AuditResultCode.DeviceInvalid, "Unknown token");
            }

            // the user it is given to, who must be the one named
            TablePartnerUser user = new InterfacePartnerUser().GetPartnerUser(conn, device.AssignedPartnerUserId.Value);
            if (user == null || (!userLogin.IsNullOrEmpty() && !string.Equals(user.LoginName, userLogin, StringComparison.OrdinalIgnoreCase)))
            {
                return Fail<TableDevice>(AuditResultCode.PartnerUserNotFound, "The token belongs to another user");
            }

            TablePartner partner = new InterfacePartner().GetPartner(conn, device.PartnerId ?? user.PartnerId);

            // the activation code: the token's PIN, or else the user's password
            bool codeOk;
            if (!device.PIN.IsNullOrEmpty())
            {
                codeOk = device.PIN == activationCode;
            }
            else
            {
                codeOk = new InterfacePartnerSettings().GetKeyProviderInfo(conn, partner.Id).Reveal(user.LoginPassword) == activationCode;
            }
            if (activationCode.IsNullOrEmpty() || !codeOk)
            {
                Fail(AuditResultCode.PartnerUserLoginFailed, "Wrong activation code");
                Audit(conn, AuditAction.DeviceProvisioning, false, partner, user, "Provision token");
                return null;
            }

            // the phone, the provisioning date and the token the app proves itself with later
            string provisionToken = NewId();
            conn.Execute("UPDATE [Device] SET [Physical Device Id]=@p0, [Provision Date]=NOW(), [Push Provision Token]=@p1, [Push Provision Date]=NOW() WHERE [Id]=@p2",
                physicalDeviceId, provisionToken, device.Id);
            // the phone's push registration replaces any earlier one of the token
            if (isPush && !pushToken.IsNullOrEmpty())
            {
                conn.Execute("DELETE FROM [MobilePushNotification] WHERE [Device Id]=@p0", device.Id);
                conn.Execute("INSERT INTO [MobilePushNotification] ([Partner Id],[Push Type],[Partner User],[Relying Partner Endpoint],[Device],[Token],[Create Date],[Device Id],[Partner User Id],[ApnsTopic]) VALUES (@p0,@p1,@p2,@p3,@p4,@p5,NOW(),@p6,@p7,@p8)",
                    partner.Id, pushType, user.LoginName, relyingPartyDomain, deviceName, pushToken, device.Id, user.Id, apnsTopic);
            }
            // the account data the app shows
            MobileUsage usage = MobileUsage.Parse(device.Usage);
            if (isPush)
            {
                usage.Flags |= MobileUsage.FlagsEnum.Push;
            }

            provisionMobile = new ProvisionMobile
            {
                Username = user.LoginName,
                Account = partner.PartnerName,
                RelyingParty = relyingPartyDomain.IsNullOrEmpty() ? partner.DomainName : relyingPartyDomain,
                ProvisionToken = provisionToken,
                Exportable = false,
                MobileUsage = usage
            };
            Audit(conn, AuditAction.DeviceProvisioning, true, partner, user, "Token provisioned " + device.PrintedSerialNumber);

            // the token as stored now, with its key in clear for the app
            device = new InterfaceDevice().GetDevice(conn, device.Id);
            device.SecretKey = ClearKeyHex(conn, device);
            return device;
        }

        /// <summary>
        /// The otpauth:// URI (key in base32) an authenticator app scans to take over a token:
        /// the one with [Unique Identifier] or serial number deviceId (the user's first OATH token
        /// when empty; userLogin may be null when deviceId names the token). With useChartImage
        /// and a chart URL (customChartUrl, else appSetting QRCode.CustomChartUrl) the answer is that
        /// URL with the URI appended; else the URI itself (SpMobileRemoteInstantActivationLink
        /// always). markProvisioned records the provisioning date. ErrorCode is Reprovisioned
        /// when the token had been provisioned before.
        /// </summary>
        public string ProvisionGoogleDeviceQR(Connection conn, TablePartner partner, string userLogin, string deviceId, string physicalDeviceId,
            string accountName, bool useChartImage, string customChartUrl, bool markProvisioned, bool showAccountName)
        {
            ClearError();
            // the user's OATH token (the one named), or the token named and its user
            TablePartnerUser user = null;
            TableDevice device;
            if (!userLogin.IsNullOrEmpty())
            {
                user = RequireUser(conn, partner, userLogin);
                if (user == null)
                {
                    return null;
                }

                device = UserDevices(conn, user).FirstOrDefault(candidate => (deviceId.IsNullOrEmpty() || candidate.UniqueIdentifier == deviceId || candidate.PrintedSerialNumber == deviceId)
                    && !candidate.SecretKey.IsNullOrEmpty() && !IsOcra(candidate));
            }
            else
            {
                device = FindDevice(conn, partner.Id, deviceId);
                if (device?.AssignedPartnerUserId != null)
                {
                    user = new InterfacePartnerUser().GetPartnerUser(conn, device.AssignedPartnerUserId.Value);
                }
            }
            if (device == null || device.SecretKey.IsNullOrEmpty())
            {
                return Fail<string>(AuditResultCode.NoDevicesDefined, "No OATH token to provision");
            }

            // the key in clear
            byte[] key = ClearKeyHex(conn, device).ToByte();
            if (key == null)
            {
                return Fail<string>(AuditResultCode.InvalidDeviceConfig, "The token's key is not valid");
            }

            // the issuer and account the authenticator app shows
            string issuer = device.MobileTokenIssuerName;
            if (issuer.IsNullOrEmpty())
            {
                issuer = SyleLioConfiguration.MobileProvisioningIssuer();
            }
            string account = accountName;
            if (account.IsNullOrEmpty())
            {
                account = user?.LoginName ?? device.PrintedSerialNumber;
            }
            string label = Uri.EscapeDataString(issuer);
            if (showAccountName)
            {
                label += ":" + Uri.EscapeDataString(account);
            }

            // the URI: the counter of an HOTP token, the period of a TOTP one
            string kind = IsTotp(device) ? "totp" : "hotp";
            string uri = $"otpauth://{kind}/{label}?secret={Base32(key)}&issuer={Uri.EscapeDataString(issuer)}&digits={Digits(device)}";
            if (kind == "hotp")
            {
                uri += "&counter=" + (device.NextCounter ?? "0");
            }
            else
            {
                uri += "&period=" + device.OTPWindowSize.GetValueOrDefault(30);
            }

            // the provisioning date when asked for, and the phone's id when given
            bool before = device.ProvisionDate.HasValue;
            conn.Execute("UPDATE [Device] SET [Provision Date]=CASE WHEN @p2 THEN NOW() ELSE [Provision Date] END, [Physical Device Id]=COALESCE(@p0,[Physical Device Id]) WHERE [Id]=@p1",
                physicalDeviceId.IsNullOrEmpty() ? null : physicalDeviceId, device.Id, markProvisioned);
            SpMobileRemoteInstantActivationLink = uri;
            Audit(conn, AuditAction.DeviceProvisioning, true, partner, user, "QR provisioning " + device.PrintedSerialNumber);
            if (before)
            {
                Fail(AuditResultCode.Reprovisioned, "The token was provisioned before");
            }

            // the chart URL with the URI, or the URI itself
            string chart = customChartUrl;
            if (chart.IsNullOrEmpty())
            {
                chart = SyleLioConfiguration.CustomChartUrl;
            }
            if (useChartImage && !chart.IsNullOrEmpty())
            {
                return chart + Uri.EscapeDataString(uri);
            }
            return uri;
        }

        /// <summary>The token's key in clear, as hex (for the app that takes the token over).</summary>
        protected string ClearKeyHex(Connection conn, TableDevice device)
        {
            byte[] stored = Org.BouncyCastle.Utilities.Encoders.Hex.Decode(device.SecretKey);
            return GetDeviceKeyManagement(conn, device).DecryptBytes(stored, stored.Length).ToHex();
        }

        /// <summary>RFC 4648 base32 of the bytes, without padding (as otpauth:// URIs take keys).</summary>
        public static string Base32(byte[] data)
        {
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            StringBuilder builder = new StringBuilder();
            int buffer = 0;
            int bits = 0;
            // five bits a character, taken as the bytes come in
            foreach (byte value in data)
            {
                buffer = (buffer << 8) | value;
                bits += 8;
                while (bits >= 5)
                {
                    builder.Append(alphabet[(buffer >> (bits - 5)) & 31]);
                    bits -= 5;
                }
            }
            // the bits left over, padded with zeros
            if (bits > 0)
            {
                builder.Append(alphabet[(buffer << (5 - bits)) & 31]);
            }

            return builder.ToString();
        }

        /// <summary>Sends the user the activation link of a token by e-mail or SMS.</summary>
        public bool SendDeviceActivation(Connection conn, TablePartner partner, string userLogin, string printedSerialNumber, string serverEndpoint,
            SendDeviceActivationMethodsEnum method, string templateName)
        {
            ClearError();
            TablePartnerUser user = RequireUser(conn, partner, userLogin);
            if (user == null)
            {
                return Audit(conn, AuditAction.SendDeviceActivation, false, partner, null, "Send activation");
            }

            // the user's token (the one named)
            TableDevice device = UserDevices(conn, user).FirstOrDefault(candidate => printedSerialNumber.IsNullOrEmpty() || candidate.PrintedSerialNumber == printedSerialNumber);
            if (device == null)
            {
                return Audit(conn, AuditAction.SendDeviceActivation, Fail(AuditResultCode.NoDevicesDefined, "Token not found"), partner, user, "Send activation");
            }

            // the activation code the app asks for: the token's PIN, made when it has none
            if (device.PIN.IsNullOrEmpty())
            {
                device.PIN = RandomDigits(8);
                conn.Execute("UPDATE [Device] SET [PIN]=@p0 WHERE [Id]=@p1", device.PIN, device.Id);
            }
            // the link and the code, by SMS or by e-mail from the tenant's activation sender
            SpMobileRemoteInstantActivationLink = ActivationLink(device, serverEndpoint);
            string text = GetSystemMessage("ASAPI_DEVICE_ACTIVATION_BODY").Replace("%1", SpMobileRemoteInstantActivationLink) + " (" + device.PIN + ")";
            TablePartnerSettings settings = new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(conn, partner.Id);
            bool sent;
            if (method == SendDeviceActivationMethodsEnum.Sms)
            {
                sent = SendSms(partner, user.CellPhone, text);
            }
            else
            {
                sent = SendEmail(partner, settings?.SendActivationEmailFromAddress ?? partner.EmailFromAddress, settings?.SendActivationEmailFromName, user.Email,
                    settings?.SendActivationEmailSubject ?? GetSystemMessage("ASAPI_DEVICE_ACTIVATION_SUBJECT"), text, false);
            }
            return Audit(conn, AuditAction.SendDeviceActivation, sent, partner, user, "Activation sent " + device.PrintedSerialNumber);
        }

        // ---- SSO app provisioning ----------------------------------------------------------

        /// <summary>The SSO activation a mobile app provisions with: its [Unique Id] and [Password] (the PIN).</summary>
        protected TablePartnerUserSSOActivation SsoActivation(Connection conn, string pin, string deviceId)
        {
            TablePartnerUserSSOActivation activation = RowMapper.First<TablePartnerUserSSOActivation>(conn.Select(
                "SELECT * FROM [PartnerUserSSOActivation] WHERE [Unique Id]=@p0 AND [SSO Mobile Session Token] IS NULL", deviceId));
            if (activation == null || pin.IsNullOrEmpty() || activation.Password != pin)
            {
                return Fail<TablePartnerUserSSOActivation>(AuditResultCode.PartnerUserLoginFailed, "Unknown device or wrong PIN");
            }

            return activation;
        }

        /// <summary>The mobile app provisions its SSO account: the activation records the phone; the user it is for.</summary>
        public TablePartnerUser ProvisionSSOAccount(Connection conn, string pin, string deviceId, string physicalDeviceId, ref int secureSsoOption)
        {
            ClearError();
            TablePartnerUserSSOActivation activation = SsoActivation(conn, pin, deviceId);
            if (activation == null)
            {
                return null;
            }

            // the provisioning date, the caller's address and the phone
            conn.Execute("UPDATE [PartnerUserSSOActivation] SET [Provision Date]=NOW(), [Provision Client IP Address]=@p0, [Recovery]=@p1 WHERE [Id]=@p2",
                IpAddressData?.ToString(), physicalDeviceId, activation.Id);
            secureSsoOption = activation.SecureSSOOption ?? secureSsoOption;
            TablePartnerUser user = new InterfacePartnerUser().GetPartnerUser(conn, activation.PartnerUserId);
            Audit(conn, AuditAction.ProvisionSSO, user != null, null, user, "SSO app provisioned");
            return user;
        }

        /// <summary>The tenant's SSO apps for the mobile app (PartnerSSOAppsId, PartnerSSOAppsSSOAppName, StatusDisplay, PartnerSSOAppsSSOAppImageURL).</summary>
        public DataSet ProvisionSsoApps(Connection conn, string pin, string deviceId, string physicalDeviceId)
        {
            ClearError();
            TablePartnerUserSSOActivation activation = SsoActivation(conn, pin, deviceId);
            if (activation == null)
            {
                return null;
            }

            // the apps, under the column names the app reads
            DataTable table = conn.Select("SELECT [Id] AS PartnerSSOAppsId, [SSO App Name] AS PartnerSSOAppsSSOAppName, 'Active' AS StatusDisplay, [SSO App Image URL] AS PartnerSSOAppsSSOAppImageURL " +
                                    "FROM [PartnerSSOApps] WHERE [PartnerId]=@p0 ORDER BY [SSO App Name]", activation.PartnerId);
            DataSet set = new DataSet();
            set.Tables.Add(table);
            return set;
        }
    }
}
