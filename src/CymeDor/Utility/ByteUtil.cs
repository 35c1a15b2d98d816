using System.Numerics;

namespace CymeDor.Utility;

public static class ByteUtil
{
    /// <summary>
    /// The big-endian bytes of a decimal number, as OCRA's timestamp field takes them; the sign
    /// byte is kept, so a value whose top bit is set gives one byte more.
    /// </summary>
    public static byte[] DecToBytes(string dec)
    {
        var bytes = BigInteger.Parse(dec).ToByteArray();
        Array.Reverse(bytes);
        return bytes;
    }
}
