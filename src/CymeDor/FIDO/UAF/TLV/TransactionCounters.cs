/*
 * Decodes a 4-byte transaction counters value into SignCounter through BitUtility.ToUInt32. The
 * base constructor stores the value first, and any length other than 4 throws before decoding.
 */
using System;
using CymeDor.Utility;

namespace CymeDor.FIDO.UAF.TLV
{
    public class TransactionCounters : TlvAbstract
    {
        private UInt32 signCounter;

        public uint SignCounter { get => signCounter; set => signCounter = value; }

        public TransactionCounters(UInt16 tag, UInt16 length, byte[] value) : base(tag, length, value)
        {
            if (!IsValid())
            {
                throw new Exception($"TransactionCounters invalid length {Value.Length}, expected length is 4.");
            }

            SignCounter = BitUtility.ToUInt32(Value, 0);
        }

        public override bool IsValid()
        {
            if (Value.Length != 4)
            {
                return false;
            }
            return true;
        }
    }
}
