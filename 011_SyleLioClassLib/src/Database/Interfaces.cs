using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Enums;

namespace SyleLioClassLib.Database
{
    /// <summary>Common part of the Interface* data access classes: the last error of a call.</summary>
    public abstract class InterfaceBase
    {
        protected string LastError = string.Empty;

        public string GetLastError() => LastError;

        protected T Try<T>(Func<T> query)
        {
            try
            {
                LastError = string.Empty;
                return query();
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return default(T);
            }
        }
    }

    public partial class InterfacePartner : InterfaceBase
    {
        public TablePartner GetPartner(Connection conn, int partnerId) =>
            Try(() => RowMapper.First<TablePartner>(conn.Select("SELECT * FROM [Partner] WHERE [Id]=@p0", partnerId)));

        public TablePartner FindPartnerByAuthServerLoginName(Connection conn, string loginName) =>
            Try(() => RowMapper.First<TablePartner>(conn.Select("SELECT * FROM [Partner] WHERE [Auth Server Login Name]=@p0", loginName)));
    }

    public partial class InterfacePartnerSettings : InterfaceBase
    {
        public TablePartnerSettings FindPartnerSettingsByPartnerId(Connection conn, int partnerId) =>
            Try(() => RowMapper.First<TablePartnerSettings>(conn.Select("SELECT * FROM [PartnerSettings] WHERE [Partner Id]=@p0", partnerId)));

        public KeyProviderInfo GetKeyProviderInfo(Connection conn, int partnerId) =>
            new KeyProviderInfo(FindPartnerSettingsByPartnerId(conn, partnerId));
    }

    /// <summary>
    /// How a tenant's secrets (passwords, token keys) are stored: as typed (None), or encrypted
    /// with the server's key (appSettings System.Key and System.IV, base64; the same values as
    /// 003's KeyManagement SyleLioLocal key and IV) as base64 text (token keys: hex).
    /// </summary>
    public class KeyProviderInfo
    {
        public KeyManagementProviderEnum KeyProvider { get; }

        public KeyProviderInfo(TablePartnerSettings settings)
        {
            KeyProvider = (KeyManagementProviderEnum)(settings?.EncyptionType ?? 0);
        }

        /// <summary>AES-256 in CFB-8 mode without padding (the length is kept), as 003's local key provider.</summary>
        private static SymmetricAlgorithm ServerKey()
        {
            var key = SyleLioConfiguration.GetAppSetting("System.Key");
            var iv = SyleLioConfiguration.GetAppSetting("System.IV");
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(iv))
                throw new InvalidOperationException("System.Key/System.IV are not configured");
            return new RijndaelManaged
            {
                BlockSize = 128,
                Mode = CipherMode.CFB,
                FeedbackSize = 8,
                Padding = PaddingMode.None,
                Key = Convert.FromBase64String(key),
                IV = Convert.FromBase64String(iv)
            };
        }

        public static byte[] LocalEncrypt(byte[] data)
        {
            using (var aes = ServerKey())
            using (var enc = aes.CreateEncryptor())
                return enc.TransformFinalBlock(data, 0, data.Length);
        }

        /// <summary>The key-management object the product's OATH code (DalsaRo.Crypto) takes.</summary>
        public DalsaRo.Crypto.KeyManagement KeyManagement() =>
            new DalsaRo.Crypto.KeyManagement((DalsaRo.Crypto.KeyManagement.KeyManagementProvider)(int)KeyProvider);

        /// <summary>The stored form of a token key given in hex: hex of the key, encrypted by the provider.</summary>
        public string ProtectKeyHex(string keyHex)
        {
            if (KeyProvider == KeyManagementProviderEnum.NONE_BASE64)
                return keyHex.ToUpperInvariant();
            if (KeyProvider == KeyManagementProviderEnum.LOCAL)
            {
                var bytes = Enumerable.Range(0, keyHex.Length / 2).Select(i => Convert.ToByte(keyHex.Substring(i * 2, 2), 16)).ToArray();
                return BitConverter.ToString(LocalEncrypt(bytes)).Replace("-", "");
            }
            throw new InvalidOperationException("The tenant's remote key provider is not reachable");
        }

        public static byte[] LocalDecrypt(byte[] data)
        {
            using (var aes = ServerKey())
            using (var dec = aes.CreateDecryptor())
                return dec.TransformFinalBlock(data, 0, data.Length);
        }

        public string LocalDecVariableStringFromBase64(string value) =>
            Encoding.UTF8.GetString(LocalDecrypt(Convert.FromBase64String(value)));

        public string LocalEncVariableStringToBase64(string value)
        {
            using (var aes = ServerKey())
            using (var enc = aes.CreateEncryptor())
            {
                var data = Encoding.UTF8.GetBytes(value);
                return Convert.ToBase64String(enc.TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>No remote key service is reachable from this server: the call fails.</summary>
        public string RemoteDecVariableStringFromBase64(string value) =>
            throw new InvalidOperationException("The tenant's remote key provider is not reachable");

        /// <summary>The stored form of a secret typed in clear.</summary>
        public string Protect(string value)
        {
            if (string.IsNullOrEmpty(value) || KeyProvider == KeyManagementProviderEnum.NONE_BASE64)
                return value;
            if (KeyProvider == KeyManagementProviderEnum.LOCAL)
                return LocalEncVariableStringToBase64(value);
            throw new InvalidOperationException("The tenant's remote key provider is not reachable");
        }

        /// <summary>The clear text of a stored secret.</summary>
        public string Reveal(string value)
        {
            if (string.IsNullOrEmpty(value) || KeyProvider == KeyManagementProviderEnum.NONE_BASE64)
                return value;
            return KeyProvider == KeyManagementProviderEnum.LOCAL ? LocalDecVariableStringFromBase64(value) : RemoteDecVariableStringFromBase64(value);
        }
    }

    public partial class InterfacePartnerSsoSettings : InterfaceBase
    {
        public TablePartnerSSOSettings GetPartnerSsoSettingsByPartnerId(Connection conn, int partnerId) =>
            Try(() => RowMapper.First<TablePartnerSSOSettings>(conn.Select("SELECT * FROM [PartnerSSOSettings] WHERE [Partner Id]=@p0", partnerId)));
    }

    public class PasswordType
    {
        public PartnerUserPasswordFormatEnum PasswordFormat { get; set; }
    }

    public partial class InterfacePartnerUser : InterfaceBase
    {
        private TablePartnerUser One(Connection conn, string where, params object[] args) =>
            Try(() => RowMapper.First<TablePartnerUser>(conn.Select("SELECT * FROM [PartnerUser] WHERE " + where, args)));

        public TablePartnerUser GetPartnerUser(Connection conn, int partnerUserId) => One(conn, "[Id]=@p0", partnerUserId);

        public TablePartnerUser FindPartnerUserByLoginName(Connection conn, int partnerId, string loginName) =>
            One(conn, "[Partner Id]=@p0 AND [Login Name]=@p1", partnerId, loginName);

        /// <summary>The user a voice/SMS link names by its [IV] value.</summary>
        public TablePartnerUser FindPartnerUserByIv(Connection conn, string iv) => One(conn, "[IV]=@p0", iv);

        /// <summary>The user with an internal id ([SMSEmail], set while a push/SMS request is open) whose phone number is number (partnerId -1: any tenant).</summary>
        public TablePartnerUser FindPartnerUserByMobileNumberInternalIdNotNull(Connection conn, int partnerId, string number)
        {
            var digits = new string((number ?? string.Empty).Where(char.IsDigit).ToArray());
            return Try(() => RowMapper.All<TablePartnerUser>(conn.Select(
                    "SELECT * FROM [PartnerUser] WHERE [SMSEmail] IS NOT NULL AND (@p0 = -1 OR [Partner Id]=@p0) ORDER BY [Id]", partnerId))
                .FirstOrDefault(u => !string.IsNullOrEmpty(u.CellPhone) && digits.Length > 0 &&
                                     new string(u.CellPhone.Where(char.IsDigit).ToArray()).EndsWith(digits.Length > 10 ? digits.Substring(digits.Length - 10) : digits)));
        }

        public TablePartnerUser FindPartnerUserByPushToken(Connection conn, int partnerId, string pushToken) =>
            partnerId == -1 ? One(conn, "[Push Token]=@p0", pushToken) : One(conn, "[Partner Id]=@p0 AND [Push Token]=@p1", partnerId, pushToken);

        public PasswordType GetPasswordType(string storedPassword) => new PasswordType
        {
            PasswordFormat = storedPassword != null && (storedPassword.StartsWith("$2a$") || storedPassword.StartsWith("$2b$") || storedPassword.StartsWith("$2y$"))
                ? PartnerUserPasswordFormatEnum.BCRYPT
                : PartnerUserPasswordFormatEnum.PLAIN
        };
    }

    public partial class InterfacePartnerUserSsoActivation : InterfaceBase
    {
        public TablePartnerUserSSOActivation FindAccountByMobileSessionToken(Connection conn, string sessionToken) =>
            string.IsNullOrEmpty(sessionToken) ? null :
            Try(() => RowMapper.First<TablePartnerUserSSOActivation>(conn.Select("SELECT * FROM [PartnerUserSSOActivation] WHERE [SSO Mobile Session Token]=@p0", sessionToken)));

        public TablePartnerUserSSOActivation GetPartnerUseSsoActivationByPartnerUserId(Connection conn, int partnerId, int partnerUserId) =>
            Try(() => RowMapper.First<TablePartnerUserSSOActivation>(conn.Select(
                "SELECT * FROM [PartnerUserSSOActivation] WHERE [Partner Id]=@p0 AND [Partner User Id]=@p1 AND [SSO Mobile Session Token] IS NULL ORDER BY [Id] DESC", partnerId, partnerUserId)));

        /// <summary>Creates a session token for the user that expires after durationMinutes.</summary>
        public TablePartnerUserSSOActivation CreateSecureSsoSession(Connection conn, int partnerId, int partnerUserId, short durationMinutes,
            SecureSSOSessionTokenTypeEnum tokenType, string ipAddress, string ssoName = null)
        {
            var token = NewToken();
            var expiration = DateTime.UtcNow.AddMinutes(durationMinutes);
            var id = conn.Insert("INSERT INTO [PartnerUserSSOActivation] ([Partner Id],[Partner User Id],[Provision Date],[Provision Client IP Address],[SSO Name],[SSO Mobile Session Token],[Session Token Type],[Session Token Expiration]) " +
                                 "VALUES (@p0,@p1,UTC_TIMESTAMP(),@p2,@p3,@p4,@p5,@p6)",
                partnerId, partnerUserId, ipAddress, ssoName, token, (short)tokenType, expiration);
            return new TablePartnerUserSSOActivation
            {
                Id = id, PartnerId = partnerId, PartnerUserId = partnerUserId, ProvisionClientIPAddress = ipAddress, SSOName = ssoName,
                SSOMobileSessionToken = token, SessionTokenType = (short)tokenType, SessionTokenExpiration = expiration
            };
        }

        internal static string NewToken()
        {
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
    }

    public partial class InterfaceDevice : InterfaceBase
    {
        /// <summary>The tokens assigned to a user; printedSerialNumber null gives all of them.</summary>
        public TableDevice[] FindDeviceByPrintedSerialNumber(Connection conn, int partnerUserId, string printedSerialNumber) =>
            Try(() => RowMapper.All<TableDevice>(conn.Select(
                "SELECT * FROM [Device] WHERE [Assigned Partner User Id]=@p0 AND (@p1 IS NULL OR [Printed Serial Number]=@p1) ORDER BY [Id]",
                partnerUserId, printedSerialNumber)).ToArray());

        public TableDevice GetDevice(Connection conn, int id) =>
            Try(() => RowMapper.First<TableDevice>(conn.Select("SELECT * FROM [Device] WHERE [Id]=@p0", id)));
    }
}
