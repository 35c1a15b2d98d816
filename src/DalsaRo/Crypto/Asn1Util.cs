namespace DalsaRo.Crypto;

/// <summary>Finds DER elements inside U2F messages.</summary>
public static class Asn1Util
{
    /// <summary>The whole size (tag, length and content) of the DER element (e.g. a certificate) at offset.</summary>
    public static long GetCertificateSize(byte[] data, int offset)
    {
        if (data.Length < offset + 2)
        {
            throw new System.ArgumentException("Insufficient data for a DER element.");
        }
        int first = data[offset + 1];
        if (first < 0x80)
        {
            return 2 + first;
        }
        int count = first & 0x7F;
        if (count == 0 || count > 4 || data.Length < offset + 2 + count)
        {
            throw new System.ArgumentException("Invalid DER length.");
        }
        long length = 0;
        for (int i = 0; i < count; i++)
        {
            length = (length << 8) | data[offset + 2 + i];
        }
        return 2 + count + length;
    }

    /// <summary>The DER element (e.g. a signature) at offset.</summary>
    public static byte[] ReadBytes(byte[] data, int offset)
    {
        long size = GetCertificateSize(data, offset);
        if (data.Length < offset + size)
        {
            throw new System.ArgumentException("Insufficient data for a DER element.");
        }
        byte[] element = new byte[size];
        System.Array.Copy(data, offset, element, 0, size);
        return element;
    }
}
