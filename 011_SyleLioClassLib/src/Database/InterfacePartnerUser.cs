using System.Linq;
using SyleLioClassLib.Enums;

namespace SyleLioClassLib.Database
{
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
}
