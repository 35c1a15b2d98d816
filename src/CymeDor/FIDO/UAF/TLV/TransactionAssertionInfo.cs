/*
 * Decodes the 5-byte transaction assertion info value: authenticator version at offsets 0 and 1,
 * authentication mode at 2, and signature algorithm and encoding at 3 and 4. BitUtility decodes
 * the two 16-bit fields. Any other length throws before any field is read.
 */
using System;
using CymeDor.Utility;

namespace CymeDor.FIDO.UAF.TLV
{
    public class TransactionAssertionInfo : TlvAbstract
    {
        private UInt16 authenticatorVersion;
        private sbyte authenticationMode;
        private UInt16 signatureAlgorithmAndEncoding;

        public ushort AuthenticatorVersion { get => authenticatorVersion; set => authenticatorVersion = value; }
        public sbyte AuthenticationMode { get => authenticationMode; set => authenticationMode = value; }
        public ushort SignatureAlgorithmAndEncoding { get => signatureAlgorithmAndEncoding; set => signatureAlgorithmAndEncoding = value; }

        public TransactionAssertionInfo(UInt16 tag, UInt16 length, byte[] value) : base(tag, length, value)
        {
            if (!IsValid())
            {
                throw new Exception($"TransactionAssertionInfo invalid length {Value.Length}, expected length is 5.");
            }

            authenticatorVersion = BitUtility.ToUInt16(Value, 0);
            // The mode byte is read as signed, so values above 0x7F become negative: 0x81 becomes
            // -127.
            authenticationMode = (sbyte)Value[2];
            signatureAlgorithmAndEncoding = BitUtility.ToUInt16(Value, 3);
        }

        public override bool IsValid()
        {
            if (Value.Length != 5)
            {
                return false;
            }
            return true;
        }
    }
}
