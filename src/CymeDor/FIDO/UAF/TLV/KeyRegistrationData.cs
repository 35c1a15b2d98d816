/*
 * Record that also keeps its tag and length as raw two-byte arrays.
 */
using System;

namespace CymeDor.FIDO.UAF.TLV
{
    public class KeyRegistrationData : TlvAbstract
    {
        private byte[] tagId;
        private byte[] tagLength;

        public byte[] TagId { get => tagId; set => tagId = value; }
        public byte[] TagLength { get => tagLength; set => tagLength = value; }

        public KeyRegistrationData(ushort tag, ushort length, byte[] value) : base(tag, length, value)
        {
            // BitConverter uses machine byte order, so on little-endian hosts tag 0x1234 becomes
            // {0x34, 0x12}.
            TagId = BitConverter.GetBytes(tag);
            TagLength = BitConverter.GetBytes(length);
        }
    }
}
