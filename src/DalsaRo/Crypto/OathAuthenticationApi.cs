using System;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Utilities.Encoders;

namespace DalsaRo.Crypto;

/// <summary>
/// Codes are always zero-padded decimal strings, and every check compares them ordinally.
/// </summary>
public static class OathAuthenticationApi
{
    /// <summary>
    ///     This method is used to Calculate checksum using the Luhn algorithm.
    /// </summary>
    /// <param name="num">
    ///     The num is representation of count where the checksum will be computed.
    /// </param>
    /// <param name="digits">
    ///     The digits is representation of digits for the checksum.
    /// </param>
    /// <returns>
    ///     The method return checksum.
    /// </returns>
    public static int CalcChecksum(long num, int digits)
    {
        // Luhn check digit over the lowest `digits` decimal digits of num. The rightmost digit is
        // doubled because the check digit will be appended to its right. For num 1234 and 4
        // digits: 8+3+4+1 = 16, so the result is 4 and 12344 passes Luhn. Extra digits beyond the
        // number add zeros; digits of 0 or less gives 0.
        var doubleDigit = true;
        var total = 0;

        while (0 < digits--)
        {
            var digit = (int)(num % 10);
            num /= 10;

            if (doubleDigit)
                digit = DoubleDigits[digit];

            total += digit;
            doubleDigit = !doubleDigit;
        }

        // The result is always 0 to 9, and a total already divisible by 10 yields 0, not 10.
        var result = total % 10;
        if (result > 0)
            result = 10 - result;
        return result;
    }

    /// <summary>
    /// In the key-managed Hotp overload this value also fixes the decrypted key length.
    /// </summary>
    public enum OTPShaEnum
    {
        Sha1,
        Sha256,
        Sha512
    }

    /// <summary>
    ///     This method is used to perform hmac_algorithm supporting SHA1, SHA256, or SHA512.
    /// </summary>
    /// <param name="sha">
    ///     The sha is an enum for the algorithm
    /// </param>
    /// <param name="keyBytes">
    ///     The keyBytes is the type of key
    /// </param>
    /// <param name="text">
    ///     The text is the input text for the Hashed Message Authentication Code (HMAC)
    /// </param>
    /// <returns>
    ///     The method will return Hashed Message Authentication Code (HMAC)
    /// </returns>
    private static byte[] hmac_algorithm(OTPShaEnum sha, byte[] keyBytes, byte[] text)
    {
        // Selects the hash by enum and wraps any failure in a plain Exception carrying the inner
        // message. An enum value outside the three returns null.
        try
        {
            switch (sha)
            {
                case OTPShaEnum.Sha1:
                    return SyleLioEncryptionUtility.CreateHmacsha1Hash(keyBytes, text);
                case OTPShaEnum.Sha256:
                    return SyleLioEncryptionUtility.CreateHmacsha256Hash(keyBytes, text, true);
                case OTPShaEnum.Sha512:
                    return SyleLioEncryptionUtility.CreateHmacsha512Hash(keyBytes, text, true);
            }

            return null;
        }
        catch (Exception ex)
        {
            throw new Exception("Cryptographic exception found (HMAC)\n\r" + ex.Message);
        }
    }

    /// <summary>
    ///     This method is used to perform hmac_algorithm supporting SHA1, SHA256, or SHA512.
    /// </summary>
    /// <param name="crypto">
    ///     The crypto is an string to determine the algorithm which is HmacSHA1, HmacSHA256, or HmacSHA512.
    /// </param>
    /// <param name="keyBytes">
    ///     The keyBytes is the type of key
    /// </param>
    /// <param name="text">
    ///     The text is the input text for the Hashed Message Authentication Code (HMAC)
    /// </param>
    /// <returns>
    ///     The method will return Hashed Message Authentication Code (HMAC)
    /// </returns>
    private static byte[] hmac_algorithm(string crypto, byte[] keyBytes, byte[] text)
    {
        // The names match exactly and case-sensitively; any other text returns null, which callers
        // read as "no code".
        try
        {
            if (crypto == "HmacSHA1")
            {
                var hmacsha1 = new System.Security.Cryptography.HMACSHA1(keyBytes);
                var ha1 = hmacsha1.ComputeHash(text);
                hmacsha1.Dispose();
                return ha1;
            }

            if (crypto == "HmacSHA256")
            {
                var hmacSha256 = new System.Security.Cryptography.HMACSHA256(keyBytes);
                var hSha256 = hmacSha256.ComputeHash(text);
                hmacSha256.Dispose();
                return hSha256;
            }

            if (crypto == "HmacSHA512")
            {
                var hmacSha512 = new System.Security.Cryptography.HMACSHA512(keyBytes);
                var hSha512 = hmacSha512.ComputeHash(text);
                hmacSha512.Dispose();
                return hSha512;
            }

            return null;
        }
        catch (Exception ex)
        {
            throw new Exception("Cryptographic exception found (HMAC)\n\r" + ex.Message);
        }
    }

    /// <summary>
    ///     This method is used to generate OTP implementing the OCRA algorithm.
    /// </summary>
    /// <param name="crypto">
    ///     The crypto is an string to determine the algorithm which is HmacSHA1, HmacSHA256, or HmacSHA512.
    /// </param>
    /// <param name="key">
    ///     The key is the shared secret token's private key.
    /// </param>
    /// <param name="eventMovingFactor">
    ///     The eventMovingFactor is the Authentication request's moving factor used in order to synchronize the
    ///     shared secret and the OTP.
    /// </param>
    /// <param name="timeMovingFactor">
    ///     The timeMovingFactor is the Authentication request's Time based moving factor used in order to
    ///     synchronize time based shared secret token and the OTP.
    /// </param>
    /// <param name="question1">
    ///     The question1 represents a Challenge question (for example, a transaction amount or a mutually known
    ///     value) used in OCRA calculation.
    /// </param>
    /// <param name="question2">
    ///     The question2 represents a Challenge question (for example, a transaction amount or a mutually known
    ///     value) used in OCRA calculation.
    /// </param>
    /// <param name="password">
    ///     The password represents the Password used in case strong authentication is required. This is the
    ///     SHA-1 Hash of the PIN used to authenticate the user.
    /// </param>
    /// <param name="sessionInformation">
    ///     The sessionInformation represents the information related to the context of the client/server
    ///     communication session.
    /// </param>
    /// <param name="timeStamp">
    ///     The timeStamp represents the Timestamp information used in the OCRA calculations. This information, if
    ///     used, must be synchronized between OTP device and authentication server.
    /// </param>
    /// <param name="pin">
    ///     The pin represents the PIN / Password corresponding to the user initiating the transaction.
    /// </param>
    /// <param name="codeDigits">
    ///     The codeDigits is the length of the final OTP.
    /// </param>
    /// <returns>
    ///     The method return a string of the OTP.
    /// </returns>
    public static string GenerateOtp(string crypto, string key, string eventMovingFactor,
        string timeMovingFactor, string question1, string question2, string password, string sessionInformation,
        string timeStamp, string pin, int codeDigits)
    {
        // The parts are joined in a fixed order: event, time, question1, question2, password,
        // session, timestamp, pin. Reordering them changes every code. A null part joins as an
        // empty string.
        var oathDataString = eventMovingFactor +
                             timeMovingFactor +
                             question1 +
                             question2 +
                             password +
                             sessionInformation +
                             timeStamp +
                             pin;

        // The joined string is decoded as one hex value. A part of odd length therefore shifts the
        // nibbles of every part after it.
        var oathData = Hex.Decode(oathDataString);
        var hex = Hex.Decode(key);
        var hash = hmac_algorithm(crypto, hex, oathData);
        string totp = null;

        if (hash != null)
        {
            var offset = hash[hash.Length - 1] & 0xf;

            var binary = ((hash[offset] & 0x7f) << 24) |
                         ((hash[offset + 1] & 0xff) << 16) |
                         ((hash[offset + 2] & 0xff) << 8) |
                         hash[offset + 3] & 0xff;

            // With codeDigits of 10 or more the modulo leaves the value unchanged, because the
            // truncated value is below 2^31. Longer codes gain only leading zeros.
            var otp = binary % DIGITS_POWER[codeDigits];

            totp = otp.ToString().PadLeft(codeDigits, '0');
        }

        return totp;
    }

    /// <summary>
    ///     This method Authenticate implementing the OCRA algorithm.
    /// </summary>
    /// <param name="crypto">
    ///     The crypto is an string to determine the algorithm which is HmacSHA1, HmacSHA256, or HmacSHA512.
    /// </param>
    /// <param name="eventMovingFactor">
    ///     The eventMovingFactor is the Authentication request's moving factor used in order to synchronize the
    ///     shored secret and the OTP.
    /// </param>
    /// <param name="timeMovingFactor">
    ///     The timeMovingFactor is the Authentication request's Time based moving factor used in order to
    ///     synchronize time based shared secret token and the OTP.
    /// </param>
    /// <param name="question1">
    ///     The question1 represents a Challenge question (for example, a transaction amount or a mutually known
    ///     value) used in OCRA calculation.
    /// </param>
    /// <param name="question2">
    ///     The question2 represents a Challenge question (for example, a transaction amount or a mutually known
    ///     value) used in OCRA calculation.
    /// </param>
    /// <param name="password">
    ///     The password represents the Password used in case strong authentication is required. This is the
    ///     SHA-1 Hash of the PIN used to authenticate the user.
    /// </param>
    /// <param name="sessionInformation">
    ///     The sessionInformation represents the information related to the context of the client/server
    ///     communication session.
    /// </param>
    /// <param name="timeStamp">
    ///     The timeStamp represents the Timestamp information used in the OCRA calculations. This information, if
    ///     used, must be synchronized between OTP device and authentication server.
    /// </param>
    /// <param name="pin">
    ///     The pin represents the PIN / Password corresponding to the user initiating the transaction.
    /// </param>
    /// <param name="codeDigits">
    ///     The codeDigits is the length of the final OTP.
    /// </param>
    /// <param name="otp1">
    ///     The otp1 is the One time password provided by the end user.
    /// </param>
    /// <param name="otp2">
    ///     The otp2 is the One time password provided by the end user.
    /// </param>
    /// <param name="eventCounter">
    ///     The eventCounter is the event based counter; return 0 in case event based counters are not used.
    /// </param>
    /// <param name="timeCounter">
    ///     The timeCounter is the time based counter; return 0 in case event based counters are not used
    /// </param>
    /// <param name="eventIteration">
    ///     The eventIteration is an integer for synchronizing counters.
    /// </param>
    /// <param name="timeIteration">
    ///     The timeIteration is an integer for synchronizing counters.
    /// </param>
    /// <returns>
    ///     The method return true if match otherwise return false.
    /// </returns>
    public static bool Authenticate(string crypto, string key, string eventMovingFactor,
        string timeMovingFactor, string question1, string question2, string password, string sessionInformation,
        string timeStamp, string pin, int codeDigits, string otp1, string otp2, ref string eventCounter,
        ref string timeCounter, long eventIteration, long timeIteration)
    {
        var result = false;

        // Both windows must be at least one, otherwise no code is tried.
        if (eventIteration <= 0 || timeIteration <= 0)
            return false;

        // The window is counted from the counters given; each try adds its offsets to them.
        var eventStart = eventCounter;
        var timeStart = timeCounter;
        var eventWindow = eventIteration;
        var timeWindow = timeIteration;

        while (timeIteration > 0 && !result)
        {
            eventIteration = eventWindow;
            while (eventIteration > 0 && !result)
            {
                var triedEventCounter = AddToHexCounter(eventStart, eventWindow - eventIteration);
                var triedTimeCounter = AddToHexCounter(timeStart, timeWindow - timeIteration);
                var generatedOtp = GenerateOtp(crypto, key, triedEventCounter, triedTimeCounter, question1, question2,
                    password,
                    sessionInformation, timeStamp, pin, codeDigits); //calculate otp using the given factors.

                // The comparison is ordinal, so otp1 must have exactly codeDigits characters,
                // leading zeros included.
                if (generatedOtp != null)
                    if (generatedOtp.Equals(otp1))
                    {
                        eventCounter = triedEventCounter;
                        timeCounter = triedTimeCounter;
                        result = true;
                    }

                --eventIteration;
            }

            --timeIteration;
        }

        // otp2 is searched from the event value after the one that matched otp1.
        if (result && !string.IsNullOrEmpty(otp2))
        {
            eventCounter = AddToHexCounter(eventCounter, 1);
            result = Authenticate(crypto, key, eventMovingFactor, timeMovingFactor, question1, question2, password,
                sessionInformation, timeStamp, pin, codeDigits, otp2, string.Empty, ref eventCounter,
                ref timeCounter, eventWindow, timeWindow);
        }

        return result;
    }

    /// <summary>
    ///     Adds step to a hex counter and keeps at least its length, so "0009" plus 1 is "000A".
    /// </summary>
    private static string AddToHexCounter(string counter, long step)
    {
        if (string.IsNullOrEmpty(counter) || step == 0)
        {
            return counter;
        }

        var value = Convert.ToInt64(counter, 16) + step;
        return value.ToString("X").PadLeft(counter.Length, '0');
    }

    /// <summary>
    ///     This method derived shared secret from the master key.
    /// </summary>
    /// <param name="masterkey">
    ///     The masterkey is the Master Key.
    /// </param>
    /// <returns>
    ///     The method return SHA1 Key.
    /// </returns>
    public static string DeriveSelritraSecretKeyFromMasterKey(string masterkey)
    {
        string errText;
        var rndStr = RandomNumbers.GenRandomValue(10, out errText);

        // The seed is HMAC-SHA1 of a fresh random value under the master key, returned as 40
        // lowercase hex characters. Each call gives a different seed.
        var hmacsha1 = new System.Security.Cryptography.HMACSHA1(Hex.Decode(masterkey));
        var sha1Key = hmacsha1.ComputeHash(Hex.Decode(rndStr));
        hmacsha1.Dispose();

        var seedStr = Hex.ToHexString(sha1Key);
        return seedStr;
    }

    /// <summary>
    ///     This method is used to return the factor is a seed.
    /// </summary>
    /// <param name="seed">
    ///     The seed is for the factor.
    /// </param>
    /// <param name="serialNumber">
    ///     The serialNumber is the shred secret token serial number
    /// </param>
    /// <param name="masterkey">
    ///     The masterkey is the master key that drives the seed
    /// </param>
    /// <returns>
    ///     The method return true if the seed is factor,
    ///     return false if not factor.
    /// </returns>
    public static bool IsSeedDerivedFromMasterKey(string seed, string serialNumber, string masterkey)
    {
        // The seed is recomputed as HMAC-SHA1 of the ASCII serial number under the master key. The
        // comparison ignores case because ToHexString yields lowercase. A null seed throws.
        var ascii = new System.Text.ASCIIEncoding();

        var serialNumberBytes = ascii.GetBytes(serialNumber);
        var hmacsha1 = new System.Security.Cryptography.HMACSHA1(Hex.Decode(masterkey));
        var sha1Key = hmacsha1.ComputeHash(serialNumberBytes);
        hmacsha1.Dispose();

        var seedStr = Hex.ToHexString(sha1Key);
        return seed.ToUpper().Equals(seedStr.ToUpper());
    }

    /// <summary>
    /// BitConverter.GetBytes follows host byte order. Reversing it gives the big-endian 8-byte
    /// counter only where BitConverter.IsLittleEndian is true, e.g. 1 becomes 00 00 00 00 00 00 00
    /// 01.
    /// </summary>
    private static byte[] Reverse(byte[] data)
    {
        var length = data.Length;

        var reversedBytes = new byte[length];

        for (var i = 0; i < length; ++i) reversedBytes[length - 1 - i] = data[i];

        return reversedBytes;
    }

    /// <summary>
    ///     This method computes the HMAC-Based One-Time Password for a given text.
    /// </summary>
    /// <param name="secretKey">
    ///     The secretKey is the shared secret token's private key.
    /// </param>
    /// <param name="text">
    ///     The text is the user entered One Time Password, and a server provided random challenge.
    /// </param>
    /// <param name="addChecksum">
    ///     The addChecksum is the boolean to for HOTP appndex.
    /// </param>
    /// <param name="codeDigits">
    ///     The codeDigits is the length of the final OTP.
    /// </param>
    /// <returns>
    ///     The method return the HMAC-Based One-Time Password.
    /// </returns>
    public static string HotpMessage(byte[] secretKey, string text, bool addChecksum, int codeDigits)
    {
        var hmacsha1 = new System.Security.Cryptography.HMACSHA1(secretKey);
        // With a checksum the result is one digit longer. For codeDigits 6, 123456 becomes
        // 1234566.
        var truncatedHashLength = addChecksum ? codeDigits + 1 : codeDigits;

        // The message is the ASCII bytes of text; non-ASCII characters become '?'.
        var textBytes = System.Text.Encoding.ASCII.GetBytes(text);
        var hash = hmacsha1.ComputeHash(textBytes);
        hmacsha1.Dispose();

        var offset = (byte)(hash[hash.Length - 1] & 0x0f);

        var binary = ((byte)(hash[offset] & 0x7f) << 24)
                     | ((byte)(hash[offset + 1] & 0xff) << 16)
                     | ((byte)(hash[offset + 2] & 0xff) << 8)
                     | (byte)(hash[offset + 3] & 0xff);

        var bigint = binary % DIGITS_POWER[codeDigits];

        if (addChecksum)
            bigint = bigint * 10 + CalcChecksum(bigint, codeDigits);

        var result = bigint.ToString();

        return result.PadLeft(truncatedHashLength, '0');
    }

    /// <summary>
    ///     This method Generate HOTP without pin.
    /// </summary>
    /// <param name="secretKey">
    ///     The secretKey is the shared secret token's private key.
    /// </param>
    /// <param name="eventCounter">
    ///     The eventCounter is the client moving factor.
    /// </param>
    /// <param name="timeCounter">
    ///     The timeCounter is the client moving factor for time based token.
    /// </param>
    /// <param name="addChecksum">
    ///     The addChecksum is the boolean for HOTP append.
    /// </param>
    /// <param name="codeDigits">
    ///     The codeDigits is the length of the final OTP.
    /// </param>
    /// <returns>
    ///     The method return the HMAC-Based One-Time Password.
    /// </returns>
    public static string Hotp(byte[] secretKey, long eventCounter, long timeCounter, bool addChecksum, int codeDigits)
    {
        var hmacsha1 = new System.Security.Cryptography.HMACSHA1(secretKey);
        var truncatedHashLength = addChecksum ? codeDigits + 1 : codeDigits;

        // The HMAC input is 16 bytes: the 8-byte event counter, then the 8-byte time counter.
        // Swapping them changes every code.
        var countBytes = Reverse(BitConverter.GetBytes((long)eventCounter)); // client moving factor
        var timeCounterBytes = Reverse(BitConverter.GetBytes((long)timeCounter)); // time based moving factor

        var textBytes = new byte[countBytes.Length + timeCounterBytes.Length];

        for (var i = 0; i < countBytes.Length; i++) textBytes[i] = countBytes[i];

        for (var i = 0; i < timeCounterBytes.Length; i++)
            textBytes[i + countBytes.Length] = timeCounterBytes[i];

        var hash = hmacsha1.ComputeHash(textBytes);

        hmacsha1.Dispose();

        var offset = (byte)(hash[hash.Length - 1] & 0x0f);

        var binary = ((byte)(hash[offset] & 0x7f) << 24)
                     | ((byte)(hash[offset + 1] & 0xff) << 16)
                     | ((byte)(hash[offset + 2] & 0xff) << 8)
                     | (byte)(hash[offset + 3] & 0xff);

        var bigint = binary % DIGITS_POWER[codeDigits];

        if (addChecksum)
            bigint = bigint * 10 + CalcChecksum(bigint, codeDigits);

        var result = bigint.ToString();

        return result.PadLeft(truncatedHashLength, '0');
    }

    /// <summary>
    ///     This method Generate HOTP without pin.
    /// </summary>
    /// <param name="km">
    ///     The km is to determine the key management provider.
    /// </param>
    /// <param name="secretKey">
    ///     The secretKey is the shared secret token's private key.
    /// </param>
    /// <param name="counter">
    ///     The counter is the client moving factor.
    /// </param>
    /// <param name="addChecksum">
    ///     The addChecksum is the boolean for HOTP append.
    /// </param>
    /// <param name="codeDigits">
    ///     The codeDigits is the length of the final OTP.
    /// </param>
    /// <param name="hmacSha">
    ///     The hmacSha is to determine SHA1, SHA256, SHA512.
    /// </param>
    /// <returns>
    ///     The method return the HMAC-Based One-Time Password.
    /// </returns>
    public static string Hotp(KeyManagement km, byte[] secretKey, long counter, bool addChecksum, int codeDigits,
        OTPShaEnum hmacSha = OTPShaEnum.Sha1)
    {
        // The length requested from DecryptBytes follows the chosen HMAC size: 20 for SHA-1, 32
        // for SHA-256 and 64 for SHA-512.
        var keyLength = 20;
        switch (hmacSha)
        {
            case OTPShaEnum.Sha256:
                keyLength = 32;
                break;
            case OTPShaEnum.Sha512:
                keyLength = 64;
                break;
        }

        secretKey = km.DecryptBytes(secretKey, keyLength);
        var truncatedHashLength = addChecksum ? codeDigits + 1 : codeDigits;

        // Only the 8-byte counter is hashed here, with no time factor or PIN.
        var countBytes = Reverse(BitConverter.GetBytes(counter)); // convert the event counter to byte array
        var hash = hmac_algorithm(hmacSha, secretKey, countBytes);

        var offset = (byte)(hash[hash.Length - 1] & 0x0f);

        var binary = ((byte)(hash[offset] & 0x7f) << 24)
                     | ((byte)(hash[offset + 1] & 0xff) << 16)
                     | ((byte)(hash[offset + 2] & 0xff) << 8)
                     | (byte)(hash[offset + 3] & 0xff);

        var bigint = binary % DIGITS_POWER[codeDigits];

        if (addChecksum) bigint = bigint * 10 + CalcChecksum(bigint, codeDigits);

        var result = bigint.ToString();

        return result.PadLeft(truncatedHashLength, '0');
    }

    public static string Hotp(KeyManagement km, byte[] secretKey, long counter, string pin, bool addChecksum,
        int codeDigits)
    {
        // PIN codes always use SHA-1 and a 20-byte key. The input is the 8-byte counter followed
        // by the 20-byte SHA-1 of the ASCII PIN, 28 bytes in all. A null pin throws.
        secretKey = km.DecryptBytes(secretKey, 20);
        var hmacsha1 = new System.Security.Cryptography.HMACSHA1(secretKey);
        var sha1 = System.Security.Cryptography.SHA1.Create();
        var truncatedHashLength = addChecksum ? codeDigits + 1 : codeDigits;

        var countBytes = Reverse(BitConverter.GetBytes(counter));
        var pinBytes = sha1.ComputeHash(System.Text.Encoding.ASCII.GetBytes(pin));

        var textBytes = countBytes.Concat(pinBytes).ToArray();

        var hash = hmacsha1.ComputeHash(textBytes);
        hmacsha1.Dispose();
        sha1.Dispose();

        var offset = (byte)(hash[hash.Length - 1] & 0x0f);

        var binary = ((byte)(hash[offset] & 0x7f) << 24)
                     | ((byte)(hash[offset + 1] & 0xff) << 16)
                     | ((byte)(hash[offset + 2] & 0xff) << 8)
                     | (byte)(hash[offset + 3] & 0xff);

        var bigint = binary % DIGITS_POWER[codeDigits];

        if (addChecksum)
            bigint = bigint * 10 + CalcChecksum(bigint, codeDigits);

        var result = bigint.ToString();
        return result.PadLeft(truncatedHashLength, '0');
    }

    public static string Hotp(byte[] secretKey, long eventCounter, long timeCounter, string pin, bool addChecksum,
        int codeDigits)
    {
        var hmacsha1 = new System.Security.Cryptography.HMACSHA1(secretKey);
        var sha1 = System.Security.Cryptography.SHA1.Create();
        var secretKeyLength = addChecksum ? codeDigits + 1 : codeDigits;

        // The input is 36 bytes: event counter (8), SHA-1 of the PIN (20), then time counter (8).
        // The key-managed PIN overload omits the time part.
        var countBytes = Reverse(BitConverter.GetBytes(eventCounter)); // client moving factor
        var pinBytes = sha1.ComputeHash(System.Text.Encoding.ASCII.GetBytes(pin)); // user enetered pin.
        var timeCounterBytes = Reverse(BitConverter.GetBytes(timeCounter)); // time based moving factor

        var textBytes = new byte[countBytes.Length + pinBytes.Length + timeCounterBytes.Length];

        for (var i = 0; i < countBytes.Length; i++) textBytes[i] = countBytes[i];

        for (var i = 0; i < pinBytes.Length; i++) textBytes[i + countBytes.Length] = pinBytes[i];

        for (var i = 0; i < timeCounterBytes.Length; i++)
            textBytes[i + countBytes.Length + pinBytes.Length] = timeCounterBytes[i];

        var hash = hmacsha1.ComputeHash(textBytes);

        hmacsha1.Dispose();
        sha1.Dispose();

        var offset = (byte)(hash[hash.Length - 1] & 0x0f);

        var binary = ((byte)(hash[offset] & 0x7f) << 24)
                     | ((byte)(hash[offset + 1] & 0xff) << 16)
                     | ((byte)(hash[offset + 2] & 0xff) << 8)
                     | (byte)(hash[offset + 3] & 0xff);

        var bigint = binary % DIGITS_POWER[codeDigits];

        if (addChecksum)
            bigint = bigint * 10 + CalcChecksum(bigint, codeDigits);

        var result = bigint.ToString();

        return result.PadLeft(secretKeyLength, '0');
    }

    /// <summary>
    ///     This method to authenticate One Time Password.
    /// </summary>
    /// <param name="km">
    ///     The km is to determine the key management provider.
    /// </param>
    /// <param name="secretKey">
    ///     The secretKey is the shared secret token's private key.
    /// </param>
    /// <param name="counter">
    ///     The counter is the client moving factor.
    /// </param>
    /// <param name="otp">
    ///     The otp is the One time password provided by the end user.
    /// </param>
    /// <param name="iterations">
    ///     The iterations is an integer for synchronizing counter.
    /// </param>
    /// <returns>
    ///     The method return true otherwise return false
    /// </returns>
    public static bool OATH_Authenticate(KeyManagement km, byte[] secretKey, ref long counter, string otp,
        long iterations)
    {
        // Tries counter, counter+1 and onward, up to `iterations` values, always with SHA-1 and
        // the otp's own length. From counter 10 with 5 tries, a match at 12 leaves counter at 12.
        // A miss leaves it at 15, and 0 tries returns false.
        string generatedOtp = null;

        while (iterations > 0 && generatedOtp != otp)
        {
            generatedOtp = Hotp(km, secretKey, counter, false, otp.Length);
            counter = counter + 1;
            --iterations;
        }

        if (generatedOtp != otp) return false;

        // The loop has already stepped past the matching value, so one step back leaves counter on
        // the value that produced otp.
        counter = counter - 1; //move focus back to client counter

        return true;
    }

    /// <summary>
    ///     This method to authenticate One Time Password.
    /// </summary>
    /// <param name="km">
    ///     The km is to determine the key management provider.
    /// </param>
    /// <param name="secretKey">
    ///     The secretKey is the shared secret token's private key.
    /// </param>
    /// <param name="counter">
    ///     The counter is the client moving factor.
    /// </param>
    /// <param name="otp1">
    ///     The otp1 is the One time password provided by the end user.
    /// </param>
    /// <param name="otp2">
    ///     The otp2 is the One time password provided by the end user.
    /// </param>
    /// <param name="iterations">
    ///     The iterations is an integer for synchronizing counter.
    /// </param>
    /// <returns>
    ///     The method return true otherwise return false
    /// </returns>
    public static bool OATH_Authenticate(KeyManagement km, byte[] secretKey, ref long counter, string otp1,
        string otp2, long iterations)
    {
        // With two codes, otp2's search starts one past the value that matched otp1. It may skip
        // up to iterations-1 values of its own. A null code throws on Length.
        if (otp1.Length != 0 && otp2.Length != 0)
        {
            if (!OATH_Authenticate(km, secretKey, ref counter, otp1, iterations)) return false;

            counter = counter + 1; //move forward to authenticate otp2 counter.

            var bOtp2 = OATH_Authenticate(km, secretKey, ref counter, otp2, iterations);

            return bOtp2;
        }

        if (otp1.Length != 0)
            return OATH_Authenticate(km, secretKey, ref counter, otp1, iterations);


        if (otp2.Length != 0) return OATH_Authenticate(km, secretKey, ref counter, otp2, iterations);

        return false;
    }

    /// <summary>
    ///     This method to authenticate One Time Password.
    /// </summary>
    /// <param name="secretKey">
    ///     The secretKey is the shared secret token's private key.
    /// </param>
    /// <param name="eventCounter">
    ///     The eventCounter is the client Event moving factor.
    /// </param>
    /// <param name="timeCounter">
    ///     The timeCounter is the client Time moving factor.
    /// </param>
    /// <param name="otp">
    ///     The otp is the One time password provided by the end user.
    /// </param>
    /// <param name="iterations">
    ///     The iterations is an integer for synchronizing counter.
    /// </param>
    /// <param name="timeIterations">
    ///     The timeIterations is an integer for synchronizing counter.
    /// </param>
    /// <returns>
    ///     The method return true otherwise return false
    /// </returns>
    public static bool OATH_AuthenticateOCRA(byte[] secretKey, ref long eventCounter, ref long timeCounter, string otp,
        long iterations, long timeIterations)
    {
        // The time offset is the outer loop and the event offset the inner one, so the lowest time
        // offset wins, then the lowest event offset. With event 5, time 100, 3 and 2 tries, the
        // order is (5,100), (6,100), (7,100), (5,101), (6,101), (7,101). The window only moves
        // forward.
        for (var ci = 0; ci < timeIterations; ci++) // iterate against the time moving factor
        {
            var _tmc = timeCounter + ci; //setup the time moving factor for this iteration.

            var _ec = eventCounter;

            for (long ce = 0; ce < iterations; ce++) // iterate against the event moving factor
            {
                if (ce != 0)
                    _ec += 1; //if iteration is for the next iteration, lets icrement moving factor by 1

                var totp = Hotp(secretKey, _ec, _tmc, false, otp.Length); //compute the otp

                if (totp == otp)
                {
                    // The ref counters change only on a match; a miss leaves both as they were.
                    eventCounter = _ec; //update the output moving factor.
                    timeCounter = _tmc; //update the output time moving factor.
                    return true;
                }
            }
        }

        return false;
    }

    public static bool OATH_AuthenticateOCRA(byte[] secretKey, ref long eventCounter, ref long timeCounter,
        string otp1, string otp2, long iterations, long timeIterations)
    {
        if (otp1.Length != 0 && otp2.Length != 0)
        {
            //1) authenticate otp1
            //2) move the event counter forward by 1
            //3) authenticate otp2.
            if (!OATH_AuthenticateOCRA(secretKey, ref eventCounter, ref timeCounter, otp1, iterations, timeIterations))
                return false;

            // otp2 is searched from otp1's time step and the next event value.
            eventCounter = eventCounter + 1; //move forward to authenticate otp2 event counter.

            var bOtp2 = OATH_AuthenticateOCRA(secretKey, ref eventCounter, ref timeCounter, otp2, iterations,
                timeIterations);

            return bOtp2;
        }

        if (!string.IsNullOrEmpty(otp1))
            return OATH_AuthenticateOCRA(secretKey, ref eventCounter, ref timeCounter, otp1, iterations, timeIterations);

        if (!string.IsNullOrEmpty(otp2))
            return OATH_AuthenticateOCRA(secretKey, ref eventCounter, ref timeCounter, otp2, iterations, timeIterations);

        return false;
    }

    /// <summary>
    ///     This method checks if the one time password typed in by the end user is correct. This method helps to prevent
    ///     replay attacks by ensuring that the one time password is generated from a given counter
    ///     and time counter.
    /// </summary>
    /// <param name="km">
    ///     The km is to determine the key management provider.
    /// </param>
    /// <param name="secretKey">
    ///     The secretKey is the shared secret token's private key.
    /// </param>
    /// <param name="counter">
    ///     The counter is the client moving factor.
    /// </param>
    /// <param name="pin">
    ///     The pin represents the PIN / Password corresponding to the user initiating the transaction.
    /// </param>
    /// <param name="otp">
    ///     The otp is the One time password provided by the end user.
    /// </param>
    /// <param name="iterations">
    ///     The iterations is an integer for synchronizing counter.
    /// </param>
    /// <returns>
    ///     The method return true otherwise return false
    /// </returns>
    public static bool OATH_AuthenticateWithPin(KeyManagement km, byte[] secretKey, ref long counter, string pin,
        string otp,
        long iterations)
    {
        string generatedOtp = null;

        while (iterations > 0 && generatedOtp != otp)
        {
            generatedOtp = Hotp(km, secretKey, counter, pin, false, otp.Length);
            counter = counter + 1;
            --iterations;
        }

        if (generatedOtp != otp) return false;

        counter = counter - 1; //move focus back to client counter

        return true;
    }

    /// <summary>
    ///     This method checks if the one time password typed in by the end user is correct. This method helps to prevent
    ///     replay attacks by ensuring that the one time password is generated from a given counter
    ///     and time counter.
    /// </summary>
    /// <param name="km">
    ///     The km is to determine the key management provider.
    /// </param>
    /// <param name="secretKey">
    ///     The secretKey is the shared secret token's private key.
    /// </param>
    /// <param name="counter">
    ///     The counter is the client moving factor.
    /// </param>
    /// <param name="pin">
    ///     The pin represents the PIN / Password corresponding to the user initiating the transaction.
    /// </param>
    /// <param name="otp1">
    ///     The otp1 is the One time password provided by the end user.
    /// </param>
    /// <param name="otp2">
    ///     The otp2 is the One time password provided by the end user.
    /// </param>
    /// <param name="iterations">
    ///     The iterations is an integer for synchronizing counter.
    /// </param>
    /// <returns>
    ///     The method return true otherwise return false
    /// </returns>
    public static bool OATH_AuthenticateWithPin(KeyManagement km, byte[] secretKey, ref long counter, string pin,
        string otp1, string otp2, long iterations)
    {
        // If otp1 fails when both codes are given, the method falls through to false with counter
        // already moved by the first search.
        if (otp1.Length != 0 && otp2.Length != 0)
        {
            if (OATH_AuthenticateWithPin(km, secretKey, ref counter, pin, otp1, iterations))
            {
                counter = counter + 1; //move forward to authenticate otp2 counter.

                var bOtp2 = OATH_AuthenticateWithPin(km, secretKey, ref counter, pin, otp2, iterations);

                return bOtp2;
            }
        }
        else
        {
            if (otp1.Length != 0)
                return OATH_AuthenticateWithPin(km, secretKey, ref counter, pin, otp1, iterations);


            if (otp2.Length != 0) return OATH_AuthenticateWithPin(km, secretKey, ref counter, pin, otp2, iterations);
        }

        return false;
    }

    /// <summary>
    /// Same search order as OATH_AuthenticateOCRA, but each code also covers the SHA-1 of the PIN.
    /// </summary>
    public static bool OATH_AuthenticateOCRAWithPin(byte[] secretKey, ref long eventCounter, ref long timeCounter,
        string pin, string otp, long iterations, long timeIterations)
    {
        for (var ci = 0; ci < timeIterations; ci++) // iterate against the time moving factor
        {
            var _tmc = timeCounter + ci; //setup the time moving factor for this iteration.

            var _ec = eventCounter;

            for (long ce = 0; ce < iterations; ce++) // iterate against the event moving factor
            {
                if (ce != 0)
                    _ec += 1; //if iteration is for the next iteration, lets icrement moving factor by 1

                var totp = Hotp(secretKey, _ec, _tmc, pin, false, otp.Length); //compute the otp

                if (totp == otp)
                {
                    eventCounter = _ec; //update the output moving factor.
                    timeCounter = _tmc; //update the output time moving factor.
                    return true;
                }
            }
        }

        return false;
    }

    public static bool OATH_AuthenticateOCRAWithPin(byte[] secretKey, ref long eventCounter, ref long timeCounter,
        string pin, string otp1, string otp2, long iterations, long timeIterations)
    {
        if (!string.IsNullOrEmpty(otp1) && !string.IsNullOrEmpty(otp2))
        {
            //1) authenticate otp1
            //2) move the event counter forward by 1
            //3) authenticate otp2.
            if (!OATH_AuthenticateOCRAWithPin(secretKey, ref eventCounter, ref timeCounter, pin, otp1, iterations,
                    timeIterations))
                return false;

            eventCounter = eventCounter + 1; //move forward to authenticate otp2 event counter.

            var bOtp2 = OATH_AuthenticateOCRAWithPin(secretKey, ref eventCounter, ref timeCounter, pin, otp2,
                iterations, timeIterations);

            return bOtp2;
        }

        if (!string.IsNullOrEmpty(otp1))
            return OATH_AuthenticateOCRAWithPin(secretKey, ref eventCounter, ref timeCounter, pin, otp1, iterations,
                timeIterations);

        if (!string.IsNullOrEmpty(otp2))
            return OATH_AuthenticateOCRAWithPin(secretKey, ref eventCounter, ref timeCounter, pin, otp2, iterations,
                timeIterations);

        return false;
    }

    public static string GenerateOcra(KeyManagement km, string ocraSuite, string key, string counter, string question,
        string password, string sessionInformation, string timeStamp)
    {
        // Under SyleLioLocal the key is hex ciphertext opened locally; under any other provider
        // except None it is opened remotely. Under None the hex is used as given. Both paths ask
        // for 20 bytes of clear key.
        if (km.KeyMgmtProvider == KeyManagement.KeyManagementProvider.SyleLioLocal)
        {
            var keyEnc = Hex.Decode(key);
            var clearKey = km.LocalDec(keyEnc, 20);
            key = Hex.ToHexString(clearKey);
        }
        else if (km.KeyMgmtProvider != KeyManagement.KeyManagementProvider.None)
        {
            var keyEnc = Hex.Decode(key);
            var clearKey = km.RemoteDec(keyEnc, 20);
            key = Hex.ToHexString(clearKey);
        }

        var response = GenerateOcraLocal(ocraSuite, key, counter, question, password, sessionInformation, timeStamp);
        return response;
    }

    public static string GenerateOcraLocal(string ocraSuite, string key, string counter, string question,
        string password, string sessionInformation, string timeStamp)
    {
        //http://tools.ietf.org/html/draft-mraihi-mutual-oath-hotp-variants-14#section-7.2
        string totp = null;

        var crypto = string.Empty;

        var ocraSuiteLength = ocraSuite.Length;
        var counterLength = 0;
        var questionLength = 0;
        var passwordLength = 0;
        var sessionInformationLength = 0;
        var timeStampLength = 0;


        // Only the text before the second colon is searched, so a password tag such as "PSHA256"
        // does not decide the hash. If no name is found, crypto stays empty, no HMAC is made and
        // the method returns null.
        var cryptoPart = ocraSuite.ToLower().Substring(0,
            ocraSuite.IndexOf(":", ocraSuite.IndexOf(":", StringComparison.Ordinal) + 1, StringComparison.Ordinal));

        if (cryptoPart.IndexOf("sha1", StringComparison.Ordinal) > 1) crypto = "HmacSHA1";

        if (cryptoPart.IndexOf("sha256", StringComparison.Ordinal) > 1) crypto = "HmacSHA256";

        if (cryptoPart.IndexOf("sha512", StringComparison.Ordinal) > 1) crypto = "HmacSHA512";

        // ocraStr is the field between the first and second colon. For "OCRA-1:HOTP-SHA1-6:QN08",
        // o is 7, s is 18, ocraStr is "HOTP-SHA1-6" and codeDigits is 6. A suite with fewer than
        // two colons makes Substring throw.
        var o = ocraSuite.IndexOf(":", StringComparison.Ordinal) + 1;
        var s = ocraSuite.IndexOf(":", o, StringComparison.Ordinal);
        var ocraStr = ocraSuite.Substring(o, s - o);

        // The code length is the text after the last '-' of that field. It indexes DIGITS_POWER,
        // so it must be 0 to 12.
        var codeDigits = Convert.ToInt32(ocraStr.Substring(ocraStr.LastIndexOf("-", StringComparison.Ordinal) + 1,
            ocraStr.Length - ocraStr.LastIndexOf("-", StringComparison.Ordinal) - 1));

        if (ocraSuite.ToLower().IndexOf(":c", StringComparison.Ordinal) > 1)
            counterLength = 8;

        if (ocraSuite.ToLower().IndexOf(":q", StringComparison.Ordinal) > 1 ||
            ocraSuite.ToLower().IndexOf("-q", StringComparison.Ordinal) > 1)
            questionLength = 128;

        if (ocraSuite.ToLower().IndexOf(":p", StringComparison.Ordinal) > 1 ||
            ocraSuite.ToLower().IndexOf("-p", StringComparison.Ordinal) > 1)
            passwordLength = 20;

        // The "-s" search starts at the second colon because the crypto function field holds
        // "-SHA…", which would otherwise match "-s" and reserve session space in every suite.
        if (ocraSuite.ToLower().IndexOf(":s", StringComparison.Ordinal) > 1 ||
            ocraSuite.ToLower().IndexOf("-s",
                ocraSuite.IndexOf(":", ocraSuite.IndexOf(":", StringComparison.Ordinal) + 1, StringComparison.Ordinal),
                StringComparison.Ordinal) > 1)
            sessionInformationLength = 64;

        if (ocraSuite.ToLower().IndexOf(":t", StringComparison.Ordinal) > 1 ||
            ocraSuite.ToLower().IndexOf("-t", StringComparison.Ordinal) > 1)
            timeStampLength = 8;

        // The data block is suite bytes, one zero separator byte, then the C(8), Q(128), P(20),
        // S(64) and T(8) fields, each present only when the suite declares it. New arrays are
        // zero-filled, so the separator and any unused field tail stay 0x00.
        var byteArray = new byte[
            ocraSuiteLength +
            counterLength +
            questionLength +
            passwordLength +
            sessionInformationLength +
            timeStampLength +
            1];

        // Encoding.Default is UTF-8 on .NET, so the suite must be plain ASCII. Only then does its
        // byte count equal ocraSuiteLength, which places every later field.
        var tmp = Encoding.Default.GetBytes(ocraSuite);
        for (var ct = 0; ct < tmp.Length; ct++) byteArray[ct] = tmp[ct];

        // Counter text is hex. Values shorter than 8 bytes are right-aligned in the counter field,
        // so "0102" fills only its last two bytes. Pass a counter only when the suite declares C,
        // since the field's space is reserved only then.
        if (counter.Length > 0)
        {
            tmp = Hex.Decode(counter);
            if (tmp.Length == 9)
            {
                for (var ct = 0; ct < 8 && ct < tmp.Length; ct++)
                    byteArray[ct + (8 - tmp.Length) + ocraSuiteLength + 1] = tmp[ct + 1];
            }
            else
            {
                for (var ct = 0; ct < 8 && ct < tmp.Length; ct++)
                    byteArray[ct + (8 - tmp.Length) + ocraSuiteLength + 1] = tmp[ct];
            }
        }

        // The question is copied as its encoded text, not decoded from hex. It is left-aligned and
        // zero-padded to 128 bytes, and anything longer is cut at 128.
        if (question.Length > 0)
        {
            tmp = Encoding.Default.GetBytes(question);
            for (var ct = 0; ct < 128 && ct < tmp.Length; ct++) byteArray[ct + ocraSuiteLength + 1 + counterLength] = tmp[ct];
        }

        // The password is hex of a hash, left-aligned in 20 bytes. A 21-byte decode skips its
        // first byte so exactly 20 follow.
        if (password.Length > 0)
        {
            tmp = Hex.Decode(password);
            if (tmp.Length == 21)
            {
                for (var ct = 0; ct < 20 && ct < tmp.Length; ct++)
                    byteArray[ct + ocraSuiteLength + 1 + counterLength + questionLength] = tmp[ct + 1];
            }
            else
            {
                for (var ct = 0; ct < 20 && ct < tmp.Length; ct++)
                    byteArray[ct + ocraSuiteLength + 1 + counterLength + questionLength] = tmp[ct];
            }
        }

        if (sessionInformation.Length > 0)
        {
            tmp = Encoding.Default.GetBytes(sessionInformation);
            for (var ct = 0; ct < 64 && ct < tmp.Length; ct++)
                byteArray[ct + ocraSuiteLength + 1 + counterLength + questionLength + passwordLength] = tmp[ct];
        }

        // The timestamp is decimal text turned into bytes and right-aligned in the 8-byte field,
        // after all earlier fields.
        if (timeStamp.Length > 0)
        {
            tmp = CymeDor.Utility.ByteUtil.DecToBytes(timeStamp);
            if (tmp.Length == 9)
            {
                for (var ct = 0; ct < 8 && ct < tmp.Length; ct++)
                    byteArray[ct + (8 - tmp.Length) + ocraSuiteLength + 1 + counterLength + questionLength +
                              passwordLength +
                              sessionInformationLength] = tmp[ct + 1];
            }
            else
            {
                for (var ct = 0; ct < 8 && ct < tmp.Length; ct++)
                    byteArray[ct + (8 - tmp.Length) + ocraSuiteLength + 1 + counterLength + questionLength +
                              passwordLength +
                              sessionInformationLength] = tmp[ct];
            }
        }

        var keyByte = Hex.Decode(key);

        // The whole key keys the HMAC, a leading zero byte too, as the token keys it.
        var hash = hmac_algorithm(crypto, keyByte, byteArray);


        if (hash != null)
        {
            // Dynamic truncation takes the low nibble of the last hash byte as an offset of 0 to
            // 15. Bytes offset to offset+3 are read, which stays inside even a 20-byte SHA-1 hash.
            var offset = hash[hash.Length - 1] & 0xf;

            // The top bit is masked off so the 31-bit value is never negative. & binds tighter
            // than |, so the last term needs no extra parentheses.
            var binary =
                ((hash[offset] & 0x7f) << 24) |
                ((hash[offset + 1] & 0xff) << 16) |
                ((hash[offset + 2] & 0xff) << 8) |
                hash[offset + 3] & 0xff;

            // This keeps the low codeDigits decimal digits, e.g. 1357924680 with 6 digits gives
            // 924680. PadLeft then restores leading zeros, so 4321 becomes "004321".
            var otp = binary % DIGITS_POWER[codeDigits];

            totp = otp.ToString().PadLeft(codeDigits, '0');
        }

        return totp;
    }

    /// <summary>
    /// Entry n is 10^n for n from 0 to 12. Any codeDigits outside that range throws
    /// IndexOutOfRangeException in every generator.
    /// </summary>
    private static readonly long[] DIGITS_POWER =
    {
        1, 10, 100, 1000, 10000, 100000, 1000000, 10000000, 100000000, 1000000000, 10000000000, 100000000000,
        1000000000000
    };

    /// <summary>
    /// Index d holds the digit sum of 2·d, e.g. 7 gives 14, which becomes 5.
    /// </summary>
    private static readonly int[] DoubleDigits = { 0, 2, 4, 6, 8, 1, 3, 5, 7, 9 };
}
