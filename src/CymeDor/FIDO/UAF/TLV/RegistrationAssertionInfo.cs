/*
 * Parses a seven-byte record into a version, a mode and two algorithm-and-encoding codes; the
 * constructor throws on any other length.
 */
using System;

using CymeDor.Utility;

namespace CymeDor.FIDO.UAF.TLV
{
    public class RegistrationAssertionInfo : TlvAbstract
    {
        private ushort authenticatorVersion;
        private sbyte authenticationMode;
        private ushort signatureAlgorithmAndEncoding;
        private ushort publicKeyAlgorithmAndEncoding;

        public ushort AuthenticatorVersion { get => authenticatorVersion; set => authenticatorVersion = value; }
        public sbyte AuthenticationMode { get => authenticationMode; set => authenticationMode = value; }
        public ushort SignatureAlgorithmAndEncoding { get => signatureAlgorithmAndEncoding; set => signatureAlgorithmAndEncoding = value; }
        public ushort PublicKeyAlgorithmAndEncoding { get => publicKeyAlgorithmAndEncoding; set => publicKeyAlgorithmAndEncoding = value; }

        public RegistrationAssertionInfo(ushort tag, ushort length, byte[] value) : base(tag, length, value)
        {
            // The check runs before any read, so short input throws this message instead of an
            // index error, and longer input is refused too.
            if (!IsValid())
                throw new Exception($"RegistrationAssertionInfo invalid length {Value.Length}, expected length is 7.");

            // Layout: bytes 0-1 version, byte 2 mode, bytes 3-4 signature code, bytes 5-6 public
            // key code; byte order is whatever BitUtility uses.
            this.authenticatorVersion = BitUtility.ToUInt16(value, 0);
            // The cast keeps the bits, so a byte of 0x81 reads as -127.
            this.authenticationMode = (sbyte)value[2];
            this.signatureAlgorithmAndEncoding = BitUtility.ToUInt16(value, 3);
            this.publicKeyAlgorithmAndEncoding = BitUtility.ToUInt16(value, 5);
        }

        public override bool IsValid()
        {
            return this.Value.Length == 7;
        }
    }
}
