using Org.BouncyCastle.Utilities.Encoders;

namespace DalsaRo.Extension;

public static class StringExtension
{
    /// <summary>
    /// Appends the caller's IP address in brackets, as audit messages carry it.
    /// </summary>
    public static string AppendIp(this string message, string ipAddress)
    {
        return message + "[" + ipAddress + "].";
    }

    public static byte[] HexDecode(this string hex)
    {
        return Hex.Decode(hex);
    }

    public static bool IsValidLong(this string value)
    {
        return long.TryParse(value, out _);
    }
}
