namespace DalsaRo.Configuration;

/// <summary>
/// The "AppSettings:Authorization" section: the AuthServer URL, optionally reached through a proxy.
/// </summary>
public class Authorization
{
    public string ServerURL { get; set; }
    public string ProxyServerURL { get; set; }

    public bool IsValid()
    {
        return string.IsNullOrEmpty(ServerURL) || Uri.IsWellFormedUriString(ServerURL, UriKind.Absolute);
    }
}
