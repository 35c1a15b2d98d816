using System.Globalization;
using SolvoVex.Entity;

namespace CymeDor.Utility;

public static partial class CommonUtility
{
    /// <summary>
    /// The build date (UTC, yyyy-MM-dd HH:mm) of this program, taken from its assembly file.
    /// </summary>
    public static string GetBuildDate()
    {
        var location = typeof(CommonUtility).Assembly.Location;
        return File.GetLastWriteTimeUtc(location).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }

    public static bool IsValidLong(string value)
    {
        return long.TryParse(value, out _);
    }

    /// <summary>
    /// What a token lookup returns: the token's identity and state, and its user when assigned.
    /// </summary>
    public static Dictionary<string, object> GetTokenResponse(Device token, PartnerUser user)
    {
        return new Dictionary<string, object>
        {
            { "psn", token.PrintedSerialNumber },
            { "tokenId", token.UniqueIdentifier },
            { "alias", token.TokenAlias },
            { "deviceType", token.DeviceType },
            { "otpType", token.OtpType },
            { "status", token.Status },
            { "username", user?.LoginName },
        };
    }
}
