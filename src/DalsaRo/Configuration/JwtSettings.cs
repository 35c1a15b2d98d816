namespace DalsaRo.Configuration;

/// <summary>
/// The "AppSettings:JWT" section: the HS256 signing secret of the session tokens.
/// </summary>
public class JwtSettings
{
    public string SecretKey { get; set; }

    /// <summary>HMAC-SHA256 wants at least 256 bits of key.</summary>
    public bool IsValid()
    {
        return SecretKey != null && System.Text.Encoding.ASCII.GetByteCount(SecretKey) >= 32;
    }
}
