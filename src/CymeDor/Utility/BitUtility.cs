using System;

namespace CymeDor.Utility
{
    /// <summary>
    /// Reads integers from byte arrays: ToUInt16/ToUInt32 little-endian at an offset (UAF TLV),
    /// the BE forms big-endian from the array start (WebAuthn, TPM).
    /// </summary>
    public static class BitUtility
    {
        public static ushort ToUInt16(byte[] bytes, int offset)
        {
            return (ushort)(bytes[offset] | (bytes[offset + 1] << 8));
        }

        public static uint ToUInt32(byte[] bytes, int offset)
        {
            return (uint)(bytes[offset] | (bytes[offset + 1] << 8) | (bytes[offset + 2] << 16) | (bytes[offset + 3] << 24));
        }

        public static ushort ToUInt16BE(byte[] bytes)
        {
            return (ushort)((bytes[0] << 8) | bytes[1]);
        }

        public static uint ToUInt32BE(byte[] bytes)
        {
            return (uint)((bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3]);
        }

        /// <summary>An AAGUID (16 bytes, network order) as a lower-case GUID string.</summary>
        public static string GetGuidString(this byte[] aaguid)
        {
            if (aaguid == null || aaguid.Length != 16)
            {
                return null;
            }
            string hex = Convert.ToHexString(aaguid).ToLowerInvariant();
            return $"{hex.Substring(0, 8)}-{hex.Substring(8, 4)}-{hex.Substring(12, 4)}-{hex.Substring(16, 4)}-{hex.Substring(20)}";
        }
    }
}
