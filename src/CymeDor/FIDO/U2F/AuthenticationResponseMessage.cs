/*
 * Parses a U2F authentication response: one user-presence byte, a four-byte counter, then a
 * signature that Asn1Util reads from offset 5. It also checks the user-presence flag. The
 * constructor splits the bytes once, and IsValid only inspects the stored flag, reporting failure
 * through a ServerResponse.
 */
using System;
using CymeDor.Models;
using DalsaRo.Crypto;
using CymeDor.Utility;


namespace CymeDor.FIDO.U2F
{
    public class AuthenticationResponseMessage
    {
        public byte[] UserPresenceByte { get; } = new byte[1];
        public UInt32 Counter { get; }
        public byte[] CounterBytes { get; } = new byte[4];
        public byte[] Signature { get; }

        public AuthenticationResponseMessage(byte[] signData)
        {
            if (signData == null || signData.Length == 0)
                throw new ArgumentException("signData is null or empty.");

            int dataIdx = 0;

            // user presence
            UserPresenceByte[0] = signData[dataIdx];
            dataIdx++;

            // counter
            Array.Copy(signData, dataIdx, CounterBytes, 0, 4);
            // The four counter bytes are combined big-endian, so 00 00 01 02 gives 258.
            Counter = (UInt32)(signData[dataIdx] << 24 | signData[dataIdx + 1] << 16 | signData[dataIdx + 2] << 8 | signData[dataIdx + 3]);
            dataIdx += 4;


            // signature
            Signature = Asn1Util.ReadBytes(signData, dataIdx);

        }
        /// <summary>
        /// Only bit 0 of the presence byte is tested: 0x01 or 0x05 pass, while 0x00 or 0x04 fail
        /// with code 9097 and a message from Resource.
        /// </summary>
        public bool IsValid(out ServerResponse serverResponse)
        {
            serverResponse = null;

            // V1 requirement based on U2F spec
            if ((UserPresenceByte[0] & 0x01) != 0x01)
            {
                var errorString = Resource.GetMessage("ASAPI_PARTNER_USER_FIDO_NO_USER_PRESENCE");
                var errorCode = 9097L;
                serverResponse = new ServerResponse(errorString, errorCode);
                return false;
            }
            return true;
        }
    }
}
