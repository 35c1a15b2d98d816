namespace DalsaRo.Configuration;

/// <summary>
/// The "AppSettings:KeyManagement" section: which key provider protects stored secrets, and the
/// local key when the provider is SyleLioLocal (the installer writes KeyType, IV, Salt and
/// SyleLioLocal.Key).
/// </summary>
public class KeyManagementSettings
{
    public string KeyType { get; set; } = "None";
    public string IV { get; set; }
    public string Salt { get; set; }
    public LocalKeySettings SyleLioLocal { get; set; } = new();

    public class LocalKeySettings
    {
        /// <summary>Base64 of the 32-byte AES key.</summary>
        public string Key { get; set; }
    }

    /// <summary>
    /// KeyType must name a provider; SyleLioLocal also needs a 32-byte key and a 16-byte IV.
    /// </summary>
    public bool IsValid()
    {
        if (!System.Enum.TryParse(KeyType, out Crypto.KeyManagement.KeyManagementProvider provider))
        {
            return false;
        }
        if (provider != Crypto.KeyManagement.KeyManagementProvider.SyleLioLocal)
        {
            return true;
        }
        try
        {
            return Convert.FromBase64String(SyleLioLocal?.Key ?? "").Length == 32
                && Convert.FromBase64String(IV ?? "").Length == 16;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
