/*
 * Parses an eight-byte record into two 32-bit counters and throws on any other length.
 */
using CymeDor.Utility;
using System;

namespace CymeDor.FIDO.UAF.TLV
{
    public class RegistrationCounters : TlvAbstract
    {
        private uint regCounter;
        private uint signCounter;

        public uint RegCounter { get => regCounter; set => regCounter = value; }
        public uint SignCounter { get => signCounter; set => signCounter = value; }

        public RegistrationCounters(ushort tag, ushort length, byte[] value) : base(tag, length, value)
        {
            if (!IsValid())
                throw new Exception($"RegistrationCounters invalid length {Value.Length}, expected length is 8.");

            // The sign counter comes first at offset 0 and the registration counter follows at
            // offset 4, the reverse of the field order above.
            this.SignCounter = BitUtility.ToUInt32(value, 0);
            this.RegCounter = BitUtility.ToUInt32(value, 4);
        }

        public override bool IsValid()
        {
            return this.Value.Length == 8;
        }
    }
}
