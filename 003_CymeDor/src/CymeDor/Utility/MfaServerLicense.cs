using System.Data.SqlTypes;
using DalsaRo.Configuration;
using Newtonsoft.Json;
using SolvoVex.Context;
using SolvoVex.Entity;

namespace CymeDor.Utility;

/// <summary>
/// The server licence, read from the file the "MfaServerLicense" settings name. The file is JSON
/// { "customer", "maxUsers", "expires", "signature" }. This build holds no key to verify a licence
/// with: a missing or unreadable file reads as not found, and a file that is present can't be
/// verified, so the licence is never valid and with it user creation is refused.
/// </summary>
public class MfaServerLicense
{

    private readonly LicenseFile _license;

    private MfaServerLicense(LicenseFile license)
    {
        _license = license;
    }

    private class LicenseFile
    {
        public string Customer { get; set; }
        public int MaxUsers { get; set; }
        public string Expires { get; set; }
        public string Signature { get; set; }
    }

    /// <summary>
    /// Reads the licence named by the settings; a file that cannot be read gives an invalid licence.
    /// </summary>
    public static MfaServerLicense Instance(IAppSettings settings)
    {
        try
        {
            var path = settings.MfaServerLicense.LicenseFile;
            return new MfaServerLicense(JsonConvert.DeserializeObject<LicenseFile>(File.ReadAllText(path)));
        }
        catch (Exception)
        {
            return new MfaServerLicense(null);
        }
    }

    public bool IsValid()
    {
        // Not found, or present but not verifiable here: never valid.
        return false;
    }

    /// <summary>
    /// True while the tenant's enabled users stay below the licensed number, so one more may be
    /// added.
    /// </summary>
    public bool IsWithinMaxUserLimit(SolvoVexContext db, int partnerId)
    {
        return IsValid() && PartnerUser.CountPartnerUsersEnabled(db, partnerId, SqlDateTime.Null, SqlDateTime.Null) < _license.MaxUsers;
    }
}
