namespace DalsaRo.Crypto;

/// <summary>
/// A login password split into its format and text. A stored password may start with a format
/// prefix: hashed forms carry base64 of the hash (SSHA forms: of the hash followed by the 8-byte
/// salt); text without a prefix is plain text.
/// </summary>
public class PartnerUserPassword
{
    public enum PartnerUserPasswordFormat
    {
        NULL = 0,
        PlainText = 1,
        Reset = 2,
        Md5 = 3,
        Sha256 = 4,
        Sha384 = 5,
        Sha512 = 6,
        Ssha256 = 7,
        Ssha384 = 8,
        Ssha512 = 9
    }

    public static string PlainText { get; } = "{PLAIN}";
    public static string Reset { get; } = "{RESET}";
    public static string Md5 { get; } = "{MD5}";
    public static string Sha256 { get; } = "{SHA256}";
    public static string Sha384 { get; } = "{SHA384}";
    public static string Sha512 { get; } = "{SHA512}";
    public static string Ssha256 { get; } = "{SSHA256}";
    public static string Ssha384 { get; } = "{SSHA384}";
    public static string Ssha512 { get; } = "{SSHA512}";

    public PartnerUserPassword(string passwordText, PartnerUserPasswordFormat format)
    {
        PasswordText = passwordText;
        PasswordFormat = format;
    }

    public PartnerUserPassword(string passwordText, byte[] passwordHashSalt, PartnerUserPasswordFormat format)
        : this(passwordText, format)
    {
        PasswordHashSalt = passwordHashSalt;
    }

    public string PasswordText { get; set; }

    public PartnerUserPasswordFormat PasswordFormat { get; }

    public byte[] PasswordHashSalt { get; }

    public bool IsPasswordReset => PasswordFormat == PartnerUserPasswordFormat.Reset;

    public static bool isPasswordFormat(string password, string formatPrefix)
    {
        return password.StartsWith(formatPrefix, StringComparison.OrdinalIgnoreCase);
    }
}
