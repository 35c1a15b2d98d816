using System.Linq;

namespace CymeDor.Utility;

public static partial class CommonUtility
{
    /// <summary>Replaces the %placeHolder% marks of a message template with the value (null = empty).</summary>
    public static string UpdateMessageBodyPlaceHolder(string message, string placeHolder, string value)
    {
        return message?.Replace("%" + placeHolder + "%", value ?? string.Empty);
    }

    /// <summary>Seconds since 1970-01-01 UTC.</summary>
    public static long GetCurrentUnixTime()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    /// <summary>
    /// A pending push keeps its expiry in PartnerUser.Smsemail as DateTime.ToBinary() text; true
    /// when that time has passed or the text is no such time.
    /// </summary>
    public static bool IsPushTokenExpired(string binaryExpiration, out DateTime expiration)
    {
        expiration = DateTime.MinValue;
        if (!long.TryParse(binaryExpiration, out long binary))
        {
            return true;
        }
        expiration = DateTime.FromBinary(binary);
        return DateTime.Now >= expiration;
    }

    /// <summary>The digits of a phone number, with its leading + kept.</summary>
    public static string StripSpecialCharsFromPhone(string phone)
    {
        if (string.IsNullOrEmpty(phone))
        {
            return phone;
        }
        string digits = new string(phone.Where(char.IsDigit).ToArray());
        return phone.TrimStart().StartsWith("+") ? "+" + digits : digits;
    }
}
