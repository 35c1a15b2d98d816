/*
 * Produces random values from the platform's cryptographic generator, mostly as uppercase hex
 * strings. No method throws from the generator: each returns an empty result and puts the
 * exception message in errorMsg. The printable and letters-and-digits variants draw one byte at a
 * time and discard bytes outside their set, so their hex still encodes sizeBytes accepted bytes.
 * GenRandomValueGreaterThan builds on GenRandomValue, redrawing until the value clears a floor
 * derived from its input.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Utilities.Encoders;

namespace DalsaRo.Crypto;

public static class RandomNumbers
{
    public static string GenRandomValue(int sizeBytes, out string errorMsg)
    {
        errorMsg = null;
        try
        {
            // Generate some entropy.
            byte[] buffer = new byte[sizeBytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(buffer);

            // Each byte becomes two hex digits, so for example 4 bytes give 8 uppercase
            // characters. A negative sizeBytes makes the array allocation throw, which the catch
            // turns into an empty string.
            string s = Hex.ToHexString(buffer).Substring(0, sizeBytes * 2).ToUpper();
            return s;
        }
        catch (Exception ex)
        {
            errorMsg = ex.Message;
            return string.Empty;
        }
    }

    public static byte[] GenRandomValueBinary(int sizeBytes, out string errorMsg)
    {
        errorMsg = null;
        try
        {
            // Generate some entropy.
            byte[] buffer = new byte[sizeBytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(buffer);
            return buffer;
        }
        catch (Exception ex)
        {
            errorMsg = ex.Message;
            return Array.Empty<byte>();
        }
    }


    public static string GenPrintableRandomValue(int sizeBytes, out string errorMsg)
    {
        errorMsg = null;
        byte[] buffer = new byte[sizeBytes];
        byte[] outBuf = new byte[1];
        int i = 0;
        try
        {
            while (i < sizeBytes)
            {
                // Generate some entropy.
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(outBuf);
                // Keeps only printable ASCII (space to '~') and draws again otherwise. The result
                // is the hex of those bytes, not the characters themselves, so 3 bytes give 6 hex
                // digits.
                if (outBuf[0] >= 32 && outBuf[0] <= 126)
                {
                    buffer[i++] = outBuf[0];
                }
            }

            return Hex.ToHexString(buffer).Substring(0, sizeBytes * 2).ToUpper();
        }
        catch (Exception ex)
        {
            errorMsg = ex.Message;
            return string.Empty;
        }
    }

    public static string GenLettersAndDigitsRandomValue(int sizeBytes, out string errorMsg)
    {
        errorMsg = null;
        byte[] buffer = new byte[sizeBytes];
        byte[] outBuf = new byte[1];
        int i = 0;
        try
        {
            while (i < sizeBytes)
            {
                // Generate some entropy.
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(outBuf);
                char ch = (char)(outBuf[0]);
                // The range check limits accepted bytes to '0'–'9', 'A'–'Z' and 'a'–'z'. Without
                // it, char.IsLetterOrDigit would also accept Latin-1 letters above 127.
                if (char.IsLetterOrDigit(ch) && outBuf[0] >= 48 && outBuf[0] <= 122)
                {
                    buffer[i++] = outBuf[0];
                }
            }

            return Hex.ToHexString(buffer).Substring(0, sizeBytes * 2).ToUpper();
        }
        catch (Exception ex)
        {
            errorMsg = ex.Message;
            return string.Empty;
        }
    }

    public static string GenRandomValueGreaterThan(string dataHex, int sizeHex, ulong diff, out string errorMsg)
    {
        errorMsg = null;
        if (string.IsNullOrEmpty(dataHex) || dataHex.Length != sizeHex)
        {
            return string.Empty;
        }

        // This is the largest value sizeHex / 2 bytes can hold; for example sizeHex 4 gives 65535.
        // From 8 bytes on, ulong.MaxValue is used because C# masks a ulong shift count to 6 bits,
        // so 1UL << 64 would give 1.
        ulong max = sizeHex / 2 >= 8 ? ulong.MaxValue : (1UL << (sizeHex / 2 * 8)) - 1;
        // This call sits outside any try block, so non-hex or over-long input throws here instead
        // of setting errorMsg.
        ulong num = Convert.ToUInt64(dataHex, 16);
        ulong minValue;
        // Guards num + diff from reaching the largest value sizeHex / 2 random bytes can hold; in
        // that case the floor is taken from the distance to the top instead.
        if (diff >= max - num)
        {
            minValue = max - num + 1;
        }
        else
        {
            minValue = num + diff;
        }

        ulong randNumber;
        do
        {
            string str = RandomNumbers.GenRandomValue(sizeHex / 2, out errorMsg);
            if (string.IsNullOrEmpty(str))
            {
                return string.Empty;
            }

            randNumber = Convert.ToUInt64(str, 16);
        } while (randNumber <= minValue);

        byte[] buf = BitConverter.GetBytes(randNumber);
        // On little-endian hosts, reversing puts the most significant byte first, so the hex reads
        // as the number.
        Array.Reverse(buf);
        string res = Hex.ToHexString(buf);
        return res.PadLeft(sizeHex, '0').ToUpper();
    }
}
