using System.Security.Cryptography;
using Org.BouncyCastle.Utilities.Encoders;

namespace DalsaRo.Crypto;

/// <summary>
/// Binary data with its hexadecimal form, as token secrets are stored.
/// </summary>
public class EncodedData
{
    public EncodedData(byte[] bytes)
    {
        Bytes = bytes;
    }

    public byte[] Bytes { get; }

    public string HexString => Hex.ToHexString(Bytes);

    public static EncodedData FromHexString(string hex) => new EncodedData(Hex.Decode(hex));

    public static EncodedData CreateRandom(int length) => new EncodedData(RandomNumberGenerator.GetBytes(length));
}
