/*
 * Builds random strings from cryptographic random bytes and checks passwords, pins and strings
 * against simple rules. Access keys join strong-password segments with a separator, and the unique
 * identifier is one fixed shape of such a key. The checks are independent of each other, and
 * IsValidPasswordPin uses its reset flag to choose between the pin rules and the strength pattern.
 */
namespace DalsaRo.Crypto;

public static class Password
{
    public static string GenerateUniqueIdentifier()
    {
        const short segments = 3;
        const short segmentLen = 5;
        const char seperator = '-';

        // Three segments of five characters plus two separators give a 17-character key, such as
        // "ab3K2-Q9mp7-hzW44".
        return GenerateRandomAccessKey(segments, segmentLen, seperator);
    }

    public static string GenerateRandomAccessKey(
        short segments, short segmentLen, char seperator)
    {
        var key = "";

        for (short i = 1; i <= segments; i++)
        {
            key += GenerateStrongPassword(segmentLen);
            // The separator goes only between segments, so none follows the last one, and zero
            // segments yield an empty string.
            if (i != segments)
                key += seperator;
        }

        return key;
    }

    public static string GenerateStrongPassword(int passwordLength, bool includeSpecial = false)
    {
        var asciiEncoding = new System.Text.ASCIIEncoding();

        // The 60 symbols are lowercase letters without l, uppercase letters without I, and the ten
        // digits.
        var validAllWords = asciiEncoding.GetBytes("abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNOPQRSTUVWXYZ" + "0123456789");
        var validSpecialChar = asciiEncoding.GetBytes("!@#$%^&*(){}[]|\\~?");
        var validNumericalWords = asciiEncoding.GetBytes("0123456789");

        var rndBytes = new byte[passwordLength];
        using (var rndCrypto = System.Security.Cryptography.RandomNumberGenerator.Create())
        {
            rndCrypto.GetBytes(rndBytes);
        }

        var validAllWordsLength = validAllWords.Length;
        var validSpecialCharLength = validSpecialChar.Length;
        var validNumericalWordsLength = validNumericalWords.Length;

        var seBytes = new byte[passwordLength];

        // passwordLength must be at least 2, because the last two positions are filled separately
        // below; a smaller length indexes below zero and throws.
        for (var i = 0; i < passwordLength - 2; i++)
            seBytes[i] = validAllWords[rndBytes[i] % validAllWordsLength];

        if (includeSpecial) // Select some special characters
            seBytes[passwordLength - 2] = validSpecialChar[rndBytes[passwordLength - 2] % validSpecialCharLength];
        else
            seBytes[passwordLength - 2] = validAllWords[rndBytes[passwordLength - 2] % validAllWordsLength];

        // The final character is always a digit.
        seBytes[passwordLength - 1] = validNumericalWords[rndBytes[passwordLength - 1] % validNumericalWordsLength];

        return asciiEncoding.GetString(seBytes);
    }

    public static bool IsValidSqlString(string arg)
    {
        char[] invalidChars = ['\'', ';'];

        // The string is rejected if it contains a single quote or a semicolon anywhere.
        if (arg.IndexOfAny(invalidChars) != -1)
            return false;
        return true;
    }

    public static bool IsValidPasswordPin(string password, bool isVpnPinReset, int allowedVpnPinResetPinLength,
        bool isVpnPinAllowAlpha)
    {
        if (isVpnPinReset)
        {
            if (password.Length < allowedVpnPinResetPinLength) return false;

            if (isVpnPinAllowAlpha) return true;
            return IsVpnResetCheckPinNumeric(password);
        }

        return IsPasswordStrong(password);
    }

    public static bool IsVpnResetCheckPinNumeric(string pin)
    {
        if (string.IsNullOrWhiteSpace(pin))
            return false;

        bool result;
        // int.TryParse also requires the value to fit in an int, so a pin of more than ten digits
        // returns false.
        result = int.TryParse(pin, out _);

        return result;
    }

    public static bool IsPasswordStrong(string password)
    {
        // Requires at least eight characters, a digit, a lowercase letter and an uppercase letter,
        // so "Abcdefg1" passes and "abcdefg1" fails.
        return System.Text.RegularExpressions.Regex.IsMatch(password, "^.*(?=.{8,})(?=.*\\d)(?=.*[a-z])(?=.*[A-Z]).*$");
    }

    public static string GenerateRandomOtp(int passwordLength)
    {
        var asciiEncoding = new System.Text.ASCIIEncoding();

        var validNumericalWords = asciiEncoding.GetBytes("0123456789");

        var rndBytes = new byte[passwordLength];
        using (var rndCrypto = System.Security.Cryptography.RandomNumberGenerator.Create())
        {
            rndCrypto.GetBytes(rndBytes);
        }

        var validNumericalWordsLength = validNumericalWords.Length;

        var seBytes = new byte[passwordLength];

        for (var i = 0; i < passwordLength; i++)
            seBytes[i] = validNumericalWords[rndBytes[i] % validNumericalWordsLength];

        return asciiEncoding.GetString(seBytes);
    }
}
