namespace DalsaRo.Configuration;

/// <summary>
/// The "AppSettings:MfaServerLicense" section: where the licence file is read from.
/// </summary>
public class MfaServerLicenseSettings
{
    public string LicenseFile { get; set; }

    public bool IsValid()
    {
        return !string.IsNullOrWhiteSpace(LicenseFile);
    }
}
