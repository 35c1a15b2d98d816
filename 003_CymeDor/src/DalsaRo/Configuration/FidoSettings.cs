namespace DalsaRo.Configuration;

/// <summary>
/// The "AppSettings:FIDO" section (its members come with the FIDO jobs).
/// </summary>
public class FidoSettings
{
    public bool IsValid()
    {
        return true;
    }
}
