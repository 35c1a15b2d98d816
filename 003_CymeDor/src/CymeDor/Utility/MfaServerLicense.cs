using System.Data.SqlTypes;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using DalsaRo.Configuration;
using Newtonsoft.Json;
using SolvoVex.Context;
using SolvoVex.Entity;

namespace CymeDor.Utility;

/// <summary>
/// The server licence, read from the file the "MfaServerLicense" settings name. The file is JSON
/// { "customer", "maxUsers", "expires" (yyyy-MM-dd), "signature" }, the signature being the
/// vendor's RSA-SHA256 signature over "customer|maxUsers|expires". A missing, unreadable, unsigned
/// or expired licence is invalid, and with it user creation is refused.
/// </summary>
public class MfaServerLicense
{
    /// <summary>The vendor's licence-signing public key (SubjectPublicKeyInfo, base64).</summary>
    private const string VendorPublicKey =
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAkOXTg+/tFJ+f/Z+LEMNAGiTIP3W89aRObunPyCv4ClBdI2Ysa2i6dRnidTpaY1aKOPyGZ9FkQj8iJxjqx3V0RluRTx4GNZB0vFpGmtEBjMNiCQEkuVJ7pzCg2zNE7CPP2cxgMp6btaFS6ev216f1CLyLHii62h3awDw9e29T0b2ZffpiboQO4G3XMau7X/FdkSXmb78OdTQjhG+R5FyKUyptpOpQ6MIL82cDrAZzMFD3Mgo03xGc/InAMnhWAn1FRSgygt120ng7JfP99WZDYWE+fYbTSjvPiHeO5ZMl6fofE3UQuKeLMG98x9BdZialLnSnJeFAOqt5dxa3OSPElwIDAQAB";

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
        if (_license?.Signature == null
            || !DateTime.TryParseExact(_license.Expires, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var expires)
            || expires < DateTime.Today)
        {
            return false;
        }
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(VendorPublicKey), out _);
            var signed = Encoding.UTF8.GetBytes($"{_license.Customer}|{_license.MaxUsers}|{_license.Expires}");
            return rsa.VerifyData(signed, Convert.FromBase64String(_license.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (FormatException)
        {
            return false;
        }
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
