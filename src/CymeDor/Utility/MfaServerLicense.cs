using DalsaRo.Configuration;
using SolvoVex.Context;

namespace CymeDor.Utility;

/// <summary>
/// The server licence. This build holds no key to verify a licence with, so the licence is never
/// valid and with it user creation is refused.
/// </summary>
public class MfaServerLicense
{
    /// <summary>
    /// The licence named by the settings; none can be verified here, so it is an invalid licence.
    /// </summary>
    public static MfaServerLicense Instance(IAppSettings settings)
    {
        return new MfaServerLicense();
    }

    public bool IsValid()
    {
        // Not verifiable here: never valid.
        return false;
    }

    /// <summary>
    /// True while the tenant's enabled users stay below the licensed number, so one more may be
    /// added; without a valid licence no number is licensed.
    /// </summary>
    public bool IsWithinMaxUserLimit(SolvoVexContext db, int partnerId)
    {
        return IsValid();
    }
}
