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
            TablePartnerUser user = ValidateUser(conn, partner, userLogin, password);
            if (user == null)
            {
                return null;
            }

            TablePartnerUserSSOActivation session = new InterfacePartnerUserSsoActivation().CreateSecureSsoSession(conn, partner.Id, user.Id, minutes > 0 ? minutes : (short)30, tokenType, ipAddress, user.LoginName);
            Audit(conn, AuditAction.CreateSessionToken, true, partner, user, "Session token created");
            return session;
        }

        protected TablePartnerUserSSOActivation SessionOf(Connection conn, TablePartner partner, string userLogin, string token)
        {
            TablePartnerUserSSOActivation session = new InterfacePartnerUserSsoActivation().FindAccountByMobileSessionToken(conn, token);
            if (session == null || session.PartnerId != partner.Id)
            {
                return Fail<TablePartnerUserSSOActivation>(AuditResultCode.SessionTokenInvalid, "Unknown session token");
            }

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
            Ok();
            TablePartnerUserSSOActivation session = SessionOf(conn, partner, userLogin, token);
            if (session == null)
            {
                return false;
            }

            if (!session.SessionTokenExpiration.HasValue || session.SessionTokenExpiration.Value < DateTime.Now)
            {
                return Fail(AuditResultCode.SessionTokenInvalid, "The session token has expired");
            }

            if (session.SessionTokenType == (short)SecureSSOSessionTokenTypeEnum.OneTime)
            {
                conn.Execute("UPDATE [PartnerUserSSOActivation] SET [Session Token Expiration]=NOW() WHERE [Id]=@p0", session.Id);
            }

            return true;
        }

        public bool ExpireTokenSession(Connection conn, TablePartner partner, string userLogin, string token, string ipAddress)
        {
            Ok();
            TablePartnerUserSSOActivation session = SessionOf(conn, partner, userLogin, token);
            if (session == null)
            {
                return Audit(conn, AuditAction.ExpireSessionToken, false, partner, null, "Expire session token");
            }

            conn.Execute("UPDATE [PartnerUserSSOActivation] SET [Session Token Expiration]=NOW() WHERE [Id]=@p0", session.Id);
            return Audit(conn, AuditAction.ExpireSessionToken, true, partner, null, "Session token expired");
        }

        public bool DeleteTokenSession(Connection conn, TablePartner partner, string userLogin, string token)
        {
            Ok();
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
            Ok();
            TablePartnerUserSSOActivation session = new InterfacePartnerUserSsoActivation().FindAccountByMobileSessionToken(conn, token);
            if (session == null || (session.SessionTokenExpiration.HasValue && session.SessionTokenExpiration.Value < DateTime.Now))
            {
                return Fail<TablePartnerUserSSOActivation>(AuditResultCode.SessionTokenInvalid, "Unknown or expired session token");
            }

            return session;
        }

        // ---- tokens -----------------------------------------------------------------------

        public TableDevice FindDeviceByUniqueId(Connection conn, TablePartner partner, string uniqueId)
        {
            Ok();
            TableDevice device = RowMapper.First<TableDevice>(conn.Select("SELECT * FROM [Device] WHERE [Unique Identifier]=@p0 AND [Partner Id]=@p1", uniqueId, partner.Id));
            if (device == null)
            {
                Fail(AuditResultCode.DeviceInvalid, "Invalid TokenID");
            }

            Audit(conn, AuditAction.FindDevice, device != null, partner, null, "Find device");
            return device;
        }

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

        public bool DeleteDevice(Connection conn, string loginName, string password, string userLogin, string printedSerialNumber)
        {
            TablePartner partner = IsApiRequestAuthorized(conn, loginName, password, ApiPermissionsEnum.DeleteDevice, AuditAction.DeleteDevice);
            if (partner == null)
            {
                return false;
            }

            TableDevice device = FindDevice(conn, partner.Id, printedSerialNumber);
            TablePartnerUser user = userLogin.IsNullOrEmpty() ? null : RequireUser(conn, partner, userLogin);
            if (device == null || (user != null && device.AssignedPartnerUserId != user.Id))
            {
                return Audit(conn, AuditAction.DeleteDevice, Fail(AuditResultCode.DeviceInvalid, "Token not found: " + printedSerialNumber), partner, user, "Delete token");
            }

            conn.Execute("DELETE FROM [MobilePushNotification] WHERE [Device Id]=@p0", device.Id);
            conn.Execute("DELETE FROM [DeviceFIDOApp] WHERE [Device Id]=@p0", device.Id);
            conn.Execute("DELETE FROM [Device] WHERE [Id]=@p0", device.Id);
            return Audit(conn, AuditAction.DeleteDevice, true, partner, user, "Token deleted " + printedSerialNumber);
        }

        /// <summary>Assigns a token to the user (force: even when assigned to another) or unassigns it.</summary>
        public bool DeviceAssignment(Connection conn, TablePartner partner, string userLogin, string printedSerialNumber, bool assign, bool force)
        {
            Ok();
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
            Ok();
            TablePartnerUser user = RequireUser(conn, partner, userLogin);
            if (user == null)
            {
                return Audit(conn, AuditAction.UpdateDeviceStatus, false, partner, null, "Token status");
            }

            TableDevice device = UserDevices(conn, user).FirstOrDefault(d => d.PrintedSerialNumber == printedSerialNumber || d.UniqueIdentifier == printedSerialNumber);
            if (device == null)
            {
                return Audit(conn, AuditAction.UpdateDeviceStatus, Fail(AuditResultCode.DeviceInvalid, "Token not found: " + printedSerialNumber), partner, user, "Token status");
            }

            conn.Execute("UPDATE [Device] SET [Status]=@p0, [Failed OTP Requests]=CASE WHEN @p0=0 THEN 0 ELSE [Failed OTP Requests] END WHERE [Id]=@p1", disable ? 1 : 0, device.Id);
            return Audit(conn, AuditAction.UpdateDeviceStatus, true, partner, user, (disable ? "Token disabled " : "Token enabled ") + printedSerialNumber);
        }

        public bool UpdateFIDODeviceUserDefinedName(int partnerId, int partnerUserId, int deviceFidoAppId, string name)
        {
            Ok();
            Connection conn = new Connection();
            try
            {
                if (!conn.Connect(false))
                {
                    return Fail(AuditResultCode.DatabaseError, conn.GetLastError());
                }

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
            string server = (serverEndpoint.IsNullOrEmpty() ? SyleLioConfiguration.AuthorizationServerUrl : serverEndpoint) ?? string.Empty;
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
            Ok();
            provisionMobile = null;
            TableDevice device = FindDevice(conn, null, deviceId);
            if (device == null || !device.AssignedPartnerUserId.HasValue)
            {
                return Fail<TableDevice>(AuditResultCode.DeviceInvalid, "Unknown token");
            }

            TablePartnerUser user = new InterfacePartnerUser().GetPartnerUser(conn, device.AssignedPartnerUserId.Value);
            if (user == null || (!userLogin.IsNullOrEmpty() && !string.Equals(user.LoginName, userLogin, StringComparison.OrdinalIgnoreCase)))
            {
                return Fail<TableDevice>(AuditResultCode.PartnerUserNotFound, "The token belongs to another user");
            }

            TablePartner partner = new InterfacePartner().GetPartner(conn, device.PartnerId ?? user.PartnerId);
            bool codeOk = !device.PIN.IsNullOrEmpty() ? device.PIN == activationCode
                : new InterfacePartnerSettings().GetKeyProviderInfo(conn, partner.Id).Reveal(user.LoginPassword) == activationCode;
            if (activationCode.IsNullOrEmpty() || !codeOk)
            {
                Fail(AuditResultCode.PartnerUserLoginFailed, "Wrong activation code");
                Audit(conn, AuditAction.DeviceProvisioning, false, partner, user, "Provision token");
                return null;
            }
            string provisionToken = NewId();
            conn.Execute("UPDATE [Device] SET [Physical Device Id]=@p0, [Provision Date]=NOW(), [Push Provision Token]=@p1, [Push Provision Date]=NOW() WHERE [Id]=@p2",
                physicalDeviceId, provisionToken, device.Id);
            if (isPush && !pushToken.IsNullOrEmpty())
            {
                conn.Execute("DELETE FROM [MobilePushNotification] WHERE [Device Id]=@p0", device.Id);
                conn.Execute("INSERT INTO [MobilePushNotification] ([Partner Id],[Push Type],[Partner User],[Relying Partner Endpoint],[Device],[Token],[Create Date],[Device Id],[Partner User Id],[ApnsTopic]) VALUES (@p0,@p1,@p2,@p3,@p4,@p5,NOW(),@p6,@p7,@p8)",
                    partner.Id, pushType, user.LoginName, relyingPartyDomain, deviceName, pushToken, device.Id, user.Id, apnsTopic);
            }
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
            Ok();
            TablePartnerUser user = null;
            TableDevice device;
            if (!userLogin.IsNullOrEmpty())
            {
                user = RequireUser(conn, partner, userLogin);
                if (user == null)
                {
                    return null;
                }

                device = UserDevices(conn, user).FirstOrDefault(d => (deviceId.IsNullOrEmpty() || d.UniqueIdentifier == deviceId || d.PrintedSerialNumber == deviceId) && !d.SecretKey.IsNullOrEmpty() && !IsOcra(d));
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

            byte[] key = ClearKeyHex(conn, device).ToByte();
            if (key == null)
            {
                return Fail<string>(AuditResultCode.InvalidDeviceConfig, "The token's key is not valid");
            }

            string iss = device.MobileTokenIssuerName.IsNullOrEmpty() ? SyleLioConfiguration.MobileProvisioningIssuer() : device.MobileTokenIssuerName;
            string account = !accountName.IsNullOrEmpty() ? accountName : user?.LoginName ?? device.PrintedSerialNumber;
            string label = Uri.EscapeDataString(iss) + (showAccountName ? ":" + Uri.EscapeDataString(account) : string.Empty);
            string kind = IsTotp(device) ? "totp" : "hotp";
            string uri = $"otpauth://{kind}/{label}?secret={Base32(key)}&issuer={Uri.EscapeDataString(iss)}&digits={Digits(device)}" +
                      (kind == "hotp" ? "&counter=" + (device.NextCounter ?? "0") : "&period=" + device.OTPWindowSize.GetValueOrDefault(30));
            bool before = device.ProvisionDate.HasValue;
            conn.Execute("UPDATE [Device] SET [Provision Date]=CASE WHEN @p2 THEN NOW() ELSE [Provision Date] END, [Physical Device Id]=COALESCE(@p0,[Physical Device Id]) WHERE [Id]=@p1",
                physicalDeviceId.IsNullOrEmpty() ? null : physicalDeviceId, device.Id, markProvisioned);
            SpMobileRemoteInstantActivationLink = uri;
            Audit(conn, AuditAction.DeviceProvisioning, true, partner, user, "QR provisioning " + device.PrintedSerialNumber);
            if (before)
            {
                Fail(AuditResultCode.Reprovisioned, "The token was provisioned before");
            }

            string chart = customChartUrl.IsNullOrEmpty() ? SyleLioConfiguration.CustomChartUrl : customChartUrl;
            return useChartImage && !chart.IsNullOrEmpty() ? chart + Uri.EscapeDataString(uri) : uri;
        }

        /// <summary>The token's key in clear, as hex (for the app that takes the token over).</summary>
        protected string ClearKeyHex(Connection conn, TableDevice device)
        {
            byte[] stored = Org.BouncyCastle.Utilities.Encoders.Hex.Decode(device.SecretKey);
            return Km(conn, device).DecryptBytes(stored, stored.Length).ToHex();
        }

        public static string Base32(byte[] data)
        {
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            StringBuilder sb = new System.Text.StringBuilder();
            int buffer = 0, bits = 0;
            foreach (byte b in data)
            {
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    sb.Append(alphabet[(buffer >> (bits - 5)) & 31]);
                    bits -= 5;
                }
            }
            if (bits > 0)
            {
                sb.Append(alphabet[(buffer << (5 - bits)) & 31]);
            }

            return sb.ToString();
        }

        /// <summary>Sends the user the activation link of a token by e-mail or SMS.</summary>
        public bool SendDeviceActivation(Connection conn, TablePartner partner, string userLogin, string printedSerialNumber, string serverEndpoint,
            SendDeviceActivationMethodsEnum method, string templateName)
        {
            Ok();
            TablePartnerUser user = RequireUser(conn, partner, userLogin);
            if (user == null)
            {
                return Audit(conn, AuditAction.SendDeviceActivation, false, partner, null, "Send activation");
            }

            TableDevice device = UserDevices(conn, user).FirstOrDefault(d => printedSerialNumber.IsNullOrEmpty() || d.PrintedSerialNumber == printedSerialNumber);
            if (device == null)
            {
                return Audit(conn, AuditAction.SendDeviceActivation, Fail(AuditResultCode.NoDevicesDefined, "Token not found"), partner, user, "Send activation");
            }

            if (device.PIN.IsNullOrEmpty())
            {
                device.PIN = RandomDigits(8);
                conn.Execute("UPDATE [Device] SET [PIN]=@p0 WHERE [Id]=@p1", device.PIN, device.Id);
            }
            SpMobileRemoteInstantActivationLink = ActivationLink(device, serverEndpoint);
            string text = GetSystemMessage("ASAPI_DEVICE_ACTIVATION_BODY").Replace("%1", SpMobileRemoteInstantActivationLink) + " (" + device.PIN + ")";
            TablePartnerSettings settings = new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(conn, partner.Id);
            bool ok = method == SendDeviceActivationMethodsEnum.Sms
                ? SendSms(partner, user.CellPhone, text)
                : SendEmail(partner, settings?.SendActivationEmailFromAddress ?? partner.EmailFromAddress, settings?.SendActivationEmailFromName, user.Email,
                    settings?.SendActivationEmailSubject ?? GetSystemMessage("ASAPI_DEVICE_ACTIVATION_SUBJECT"), text, false);
            return Audit(conn, AuditAction.SendDeviceActivation, ok, partner, user, "Activation sent " + device.PrintedSerialNumber);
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

        public TablePartnerUser ProvisionSSOAccount(Connection conn, string pin, string deviceId, string physicalDeviceId, ref int secureSsoOption)
        {
            Ok();
            TablePartnerUserSSOActivation activation = SsoActivation(conn, pin, deviceId);
            if (activation == null)
            {
                return null;
            }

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
            Ok();
            TablePartnerUserSSOActivation activation = SsoActivation(conn, pin, deviceId);
            if (activation == null)
            {
                return null;
            }

            DataTable table = conn.Select("SELECT [Id] AS PartnerSSOAppsId, [SSO App Name] AS PartnerSSOAppsSSOAppName, 'Active' AS StatusDisplay, [SSO App Image URL] AS PartnerSSOAppsSSOAppImageURL " +
                                    "FROM [PartnerSSOApps] WHERE [PartnerId]=@p0 ORDER BY [SSO App Name]", activation.PartnerId);
            DataSet set = new DataSet();
            set.Tables.Add(table);
            return set;
        }
    }
}
