/*
 * Splits U2F registration data into its fields, checks that the attestation certificate is inside
 * its validity period, and extracts the authenticator's transports and attestation public key. The
 * constructor walks the buffer with a running offset and checks before each sized read that enough
 * bytes remain, so a short buffer throws ArgumentException instead of producing a partial object.
 * All fields are set once in the constructor, with the certificate parsed by BouncyCastle. IsValid
 * then checks the reserved byte and field presence and reports the first problem as a
 * ServerResponse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1;
using DalsaRo.Crypto;
using CymeDor.Models;
using CymeDor.Utility;

namespace CymeDor.FIDO.U2F
{
    public class RegistrationResponseMessage
    {
        /// <summary>
        /// This is the fixed size of the public key field; the offset of every later field depends
        /// on it.
        /// </summary>
        public const int UserPublickeyLength = 65;

        public byte ReservedByte { get; }
        public byte[] UserPublicKey { get; }
        public int KeyHandleLength { get; }
        public byte[] KeyHandle { get; }
        public byte[] AttestationCertificate { get; }
        public byte[] Signature { get; }
        public string Transports { get; private set; }
        public AsymmetricKeyParameter AttestationPublicKey { get; private set; }

        /// <summary>
        /// The layout is 1 reserved byte, a 65-byte public key, 1 key-handle length byte, the key
        /// handle, a DER certificate, then the signature to the end. With a 64-byte handle and a
        /// 320-byte certificate, the handle spans offsets 67 to 130, the certificate 131 to 450,
        /// and the signature starts at 451.
        /// </summary>
        public RegistrationResponseMessage(byte[] registrationData)
        {
            if (registrationData == null || registrationData.Length == 0)
                throw new ArgumentException("registrationData is null or empty.");

            int dataIdx = 0;

            // reserved byte
            ReservedByte = registrationData[dataIdx];
            dataIdx++;

            // user public key
            CheckRemainingData(registrationData, dataIdx, UserPublickeyLength);
            UserPublicKey = new byte[UserPublickeyLength];
            Array.Copy(registrationData, dataIdx, UserPublicKey, 0, UserPublickeyLength);
            dataIdx += UserPublickeyLength;

            // key handle length
            CheckRemainingData(registrationData, dataIdx, 1);
            // The length is one unsigned byte, so a key handle holds at most 255 bytes.
            KeyHandleLength = registrationData[dataIdx];
            dataIdx++;

            // key handle
            CheckRemainingData(registrationData, dataIdx, KeyHandleLength);
            KeyHandle = new byte[KeyHandleLength];
            Array.Copy(registrationData, dataIdx, KeyHandle, 0, KeyHandleLength);
            dataIdx += KeyHandleLength;

            // certificate
            int certLength = (int)Asn1Util.GetCertificateSize(registrationData, dataIdx);
            CheckRemainingData(registrationData, dataIdx, certLength);
            AttestationCertificate = new byte[certLength];
            Array.Copy(registrationData, dataIdx, AttestationCertificate, 0, certLength);
            dataIdx += certLength;

            // signature
            int signatureLength = registrationData.Length - dataIdx;
            if (signatureLength <= 0)
                throw new ArgumentException("Insufficient registration data.");

            Signature = new byte[signatureLength];
            Array.Copy(registrationData, dataIdx, Signature, 0, signatureLength);

            // IsValidNow compares against the current clock, so the same data can parse today and
            // throw once the certificate expires; the message shows both validity bounds.
            var cert = new X509CertificateParser().ReadCertificate(AttestationCertificate);
            bool validateCertTime = true;
            // is the cert still valid?
            if (validateCertTime && !cert.IsValidNow)
            {
                throw new Exception(string.Format("Attestation certificate not valid at this time. Certificate started {0} expired on {1}", cert.NotBefore.ToString(System.Globalization.CultureInfo.CurrentCulture), cert.NotAfter.ToString(System.Globalization.CultureInfo.CurrentCulture)));
            }

            // Transports is empty when the extension is missing or unreadable. This differs from
            // CreateTransportString's usb default, which applies only when a flag byte was read
            // but none of the known bits is set.
            Transports = ParseTransportsExtension(cert);
            AttestationPublicKey = cert.GetPublicKey();
        }

        /// <summary>
        /// Reads the transports extension under the given OID. The extension value is DER-encoded
        /// and re-parsed, its octet string is unwrapped, and the first byte of the inner bit string
        /// is mapped to names. Any other shape of data leaves the result empty.
        /// </summary>
        public string ParseTransportsExtension(X509Certificate cert)
        {
            string transports = string.Empty;
            try
            {
                DerObjectIdentifier derObj = new DerObjectIdentifier("1.3.6.1.4.1.45724.2.1.1");
                Asn1OctetString asn1 = cert.GetExtensionValue(derObj);
                Asn1Object asn1Obj;
                byte[] derEncoded = asn1.GetDerEncoded();
                asn1Obj = Asn1Object.FromByteArray(derEncoded);
                if (asn1Obj is Asn1OctetString otc)
                {
                    byte[] octets = otc.GetOctets();
                    Asn1Object innerObj = Asn1Object.FromByteArray(octets);
                    if (innerObj is DerBitString der)
                    {
                        byte[] bytes = der.GetBytes();
                        transports = CreateTransportString(bytes[0]);
                    }
                }
            }
            catch { } // this extension is optional so just ignore any exceptions
            return transports;
        }
        /// <summary>
        /// Maps the high four bits of the flag byte to names in the fixed order bl, ble, usb, nfc,
        /// joined by commas: 0x30 gives usb,nfc and 0xC0 gives bl,ble. The low four bits are
        /// ignored, so 0x00 and 0x0F both give usb.
        /// </summary>
        public string CreateTransportString(byte transports)
        {
            List<string> transportList = new List<string>();
            if ((transports & 0x80) == 0x80)
                transportList.Add("bl");
            if ((transports & 0x40) == 0x40)
                transportList.Add("ble");
            if ((transports & 0x20) == 0x20)
                transportList.Add("usb");
            if ((transports & 0x10) == 0x10)
                transportList.Add("nfc");
            if (!transportList.Any())
                return "usb";   // default...per spec

            return string.Join(",", transportList);
        }
        /// <summary>
        /// The checks run in order and the first failure wins. The reserved byte must be 0x05 (code
        /// 9080, with the byte in lowercase hex in the message). Then come the public key (9082),
        /// the key handle, the certificate and the signature (all 9080).
        /// </summary>
        public bool IsValid(out ServerResponse errorResponse)
        {
            errorResponse = null;
            if (this.ReservedByte != 0x05)
            {
                var errorString = Resource.GetMessage("ASAPI_PARTNER_U2F_REGDATA_NO_CONTROL_BYTE", ReservedByte.ToString("x"));
                var errorCode = 9080L;
                errorResponse = new ServerResponse(errorString, errorCode);
                return false;
            }
            if (this.UserPublicKey == null)
            {
                var errorString = Resource.GetMessage("ASAPI_PARTNER_U2F_REGDATA_INVALID_PUBKEY");
                var errorCode = 9082L;
                errorResponse = new ServerResponse(errorString, errorCode);
                return false;
            }
            if (this.KeyHandle == null)
            {
                var errorString = Resource.GetMessage("ASAPI_PARTNER_U2F_REGDATA_INVALID_KEYHANDLE");
                var errorCode = 9080L;
                errorResponse = new ServerResponse(errorString, errorCode);
                return false;
            }
            if (this.AttestationCertificate == null)
            {
                var errorString = "Missing attestation certificate in RegistrationResponseMessage.";
                var errorCode = 9080L;
                errorResponse = new ServerResponse(errorString, errorCode);
                return false;
            }
            if (this.Signature == null)
            {
                var errorString = "Missing signature in RegistrationResponseMessage.";
                var errorCode = 9080L;
                errorResponse = new ServerResponse(errorString, errorCode);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Throws when fewer than expectedDataLength bytes remain after dataIdx: with 60 bytes of
        /// data, offset 1 and 65 expected, 66 exceeds 60 and it throws.
        /// </summary>
        private void CheckRemainingData(byte[] data, int dataIdx, int expectedDataLength)
        {
            if (data.Length < (dataIdx + expectedDataLength))
                throw new ArgumentException("Insufficient registration data.");
        }
    }
}
