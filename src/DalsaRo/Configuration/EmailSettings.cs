namespace DalsaRo.Configuration;

/// <summary>
/// The "AppSettings:Email" section: the default sender and the SMTP server used when a tenant has
/// none of its own.
/// </summary>
public class EmailSettings
{
    public string DefaultFromEmailAddress { get; set; }
    public string DefaultFromEmailName { get; set; }
    public string SmtpServer { get; set; }
    public int SmtpPort { get; set; } = 25;
    public bool EnableSsl { get; set; }
    public string SmtpUsername { get; set; }
    public string SmtpPassword { get; set; }

    public bool Isvalid()
    {
        return !string.IsNullOrWhiteSpace(DefaultFromEmailAddress) && !string.IsNullOrWhiteSpace(SmtpServer)
            && SmtpPort > 0;
    }
}
