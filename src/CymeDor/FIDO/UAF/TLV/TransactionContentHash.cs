/*
 * Keeps the transaction content hash value exactly as received, with no length check or decoding.
 */
using System;

namespace CymeDor.FIDO.UAF.TLV
{
    public class TransactionContentHash : TlvAbstract
    {
        public TransactionContentHash(UInt16 tag, UInt16 length, byte[] value) : base(tag, length, value)
        {
        }
    }
}
