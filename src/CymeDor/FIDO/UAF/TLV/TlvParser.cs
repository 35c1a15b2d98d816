/*
 * Turns a UAF TLV byte stream into a flat list of typed TLV objects, one per tag met, in order.
 * Each step reads a two-byte tag and a two-byte length, creates the class mapped to that tag
 * through CreateTlv with the value bytes, and replaces the buffer with what follows; the loop ends
 * when the buffer is empty. Registration and transaction parsing share this scheme but map some
 * tags to different classes. Results accumulate in the parser's own list, so one instance holds
 * the entries of every parse it has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CymeDor.Utility;

namespace CymeDor.FIDO.UAF.TLV
{
    public class TlvParser
    {
        /// <summary>
        /// This list is shared by both parse methods and returned by them; neither clears it, so
        /// entries from earlier parses stay in front of later ones.
        /// </summary>
        private List<TlvAbstract> tlvCollection;

        public List<TlvAbstract> TlvCollection { get => tlvCollection; set => tlvCollection = value; }

        public TlvParser()
        {
            tlvCollection = new List<TlvAbstract>();
        }

        /// <summary>
        /// Loops through goto until the remaining bytes run out. Composite tags advance only past
        /// their 4-byte header, so their children are parsed next and appear as following list
        /// entries while the parent still keeps the whole nested value. Leaf tags advance past both
        /// header and value: a KEYID with length 32 takes bytes 4 to 35, and parsing resumes at
        /// byte 36.
        /// </summary>
        public List<TlvAbstract> ParseRegistration(byte[] bytes)
        {
        parseNext:
            if (bytes.Length == 0)
            {
                return tlvCollection;
            }
            // BitUtility decodes the tag from bytes 0 and 1 and the length from bytes 2 and 3; the
            // value starts at byte 4 and is tagLength bytes long.
            UInt16 tag = BitUtility.ToUInt16(bytes, 0);
            UInt16 tagLength = BitUtility.ToUInt16(bytes, 2);
            byte[] value = new Byte[tagLength];
            byte[] current = bytes;
            TlvAbstract tlvAbstract = null;

            switch (tag)
            {
                // For composite tags the object gets the full nested value, but the position
                // argument 4 moves only past the header.
                case (ushort)TagId.AUTHENTICATOR_ASSERTION_REGISTER:
                    tlvAbstract = CreateTlv(current, tag, tagLength, 4, tagLength, typeof(RegistrationAssertion), 4, out current);
                    break;
                case (ushort)TagId.KEY_REG_DATA:
                    tlvAbstract = CreateTlv(current, tag, tagLength, 4, tagLength, typeof(KeyRegistrationData), 4, out current);
                    break;
                case (ushort)TagId.ATTESTATION_BASIC_FULL:
                    tlvAbstract = CreateTlv(current, tag, tagLength, 4, tagLength, typeof(AttestationBasicFull), 4, out current);
                    break;
                case (ushort)TagId.ATTESTATION_BASIC_SURROGATE:
                    tlvAbstract = CreateTlv(current, tag, tagLength, 4, tagLength, typeof(AttestationBasicSurrogate), 4, out current);
                    break;
                case (ushort)TagId.ATTESTATION_ECDAA:
                    tlvAbstract = CreateTlv(current, tag, tagLength, 4, tagLength, typeof(AttestationEcdaa), 4, out current);
                    break;
                // For leaf tags, position tagLength + 4 skips the whole entry. ASSERTION_INFO and
                // COUNTERS map to the registration classes here.
                case (ushort)TagId.AAID:
                    tlvAbstract = CreateTlv(current, tag, tagLength, 4, tagLength, typeof(Aaid), tagLength + 4, out current);
                    break;
                case (ushort)TagId.ASSERTION_INFO:
                    tlvAbstract = CreateTlv(current, tag, tagLength, 4, tagLength, typeof(RegistrationAssertionInfo), tagLength + 4, out current);
                    break;
                case (ushort)TagId.FINAL_CHALLENGE:
                    tlvAbstract = CreateTlv(current, tag, tagLength, 4, tagLength, typeof(FinalChallengeHash), tagLength + 4, out current);
                    break;
                case (ushort)TagId.KEYID:
                    tlvAbstract = CreateTlv(current, tag, tagLength, 4, tagLength, typeof(KeyId), tagLength + 4, out current);
                    break;
                case (ushort)TagId.COUNTERS:
                    tlvAbstract = CreateTlv(current, tag, tagLength, 4, tagLength, typeof(RegistrationCounters), tagLength + 4, out current);
                    break;
                case (ushort)TagId.PUB_KEY:
                    tlvAbstract = CreateTlv(current, tag, tagLength, 4, tagLength, typeof(PubKey), tagLength + 4, out current);
                    break;
                case (ushort)TagId.SIGNATURE:
                    tlvAbstract = CreateTlv(current, tag, tagLength, 4, tagLength, typeof(Signature), tagLength + 4, out current);
                    break;
                case (ushort)TagId.ATTESTATION_CERT:
                    tlvAbstract = CreateTlv(current, tag, tagLength, 4, tagLength, typeof(AttestationCertificate), tagLength + 4, out current);
                    break;
                // Unknown tags still become a plain Tlv and are skipped whole. When that entry
                // fills the rest of the buffer, it is added and the list is returned at once;
                // otherwise the remainder is copied and the loop continues.
                default:
                    Array.Copy(current, 4, value, 0, tagLength);
                    tlvAbstract = new Tlv(tag, tagLength, value);
                    if ((tagLength + 4) == bytes.Length)
                    {
                        tlvCollection.Add(tlvAbstract);
                        return tlvCollection;
                    }
                    else
                    {
                        current = bytes.Skip(tagLength + 4).ToArray();
                    }
                    break;
            }

            tlvCollection.Add(tlvAbstract);
            bytes = current;
            goto parseNext;
            return tlvCollection;
        }

        /// <summary>
        /// This is the same walk as ParseRegistration, over authentication data. The assertion and
        /// signed-data tags are composite and the rest are leaves. ASSERTION_INFO and COUNTERS map
        /// to the transaction classes, whose constructors throw unless their values are 5 and 4
        /// bytes long.
        /// </summary>
        public List<TlvAbstract> ParseTransaction(byte[] bytes)
        {
        parseNext:
            if (bytes.Length == 0)
            {
                return tlvCollection;
            }
            UInt16 tag = BitUtility.ToUInt16(bytes, 0);
            UInt16 tagLength = BitUtility.ToUInt16(bytes, 2);
            byte[] value = new Byte[tagLength];
            byte[] current = bytes;
            TlvAbstract tlvAbstract = null;

            switch (tag)
            {
                case (ushort)TagId.AUTHENTICATOR_ASSERTION_AUTHENTICATE:
                    tlvAbstract = CreateTlv(current, tag, tagLength, 4, tagLength, typeof(AuthenticationAssertion), 4, out current);
                    break;
                case (ushort)TagId.SIGNED_DATA:
                    tlvAbstract = CreateTlv(current, tag, tagLength, 4, tagLength, typeof(SignedData), 4, out current);
                    break;
                case (ushort)TagId.AAID:
                    tlvAbstract = CreateTlv(current, tag, tagLength, 4, tagLength, typeof(Aaid), tagLength + 4, out current);
                    break;
                case (ushort)TagId.ASSERTION_INFO:
                    tlvAbstract = CreateTlv(current, tag, tagLength, 4, tagLength, typeof(TransactionAssertionInfo), tagLength + 4, out current);
                    break;
                case (ushort)TagId.AUTHENTICATOR_NONCE:
                    tlvAbstract = CreateTlv(current, tag, tagLength, 4, tagLength, typeof(AuthenticatorNonce), tagLength + 4, out current);
                    break;
                case (ushort)TagId.FINAL_CHALLENGE:
                    tlvAbstract = CreateTlv(current, tag, tagLength, 4, tagLength, typeof(FinalChallengeHash), tagLength + 4, out current);
                    break;
                case (ushort)TagId.TRANSACTION_CONTENT_HASH:
                    tlvAbstract = CreateTlv(current, tag, tagLength, 4, tagLength, typeof(TransactionContentHash), tagLength + 4, out current);
                    break;
                case (ushort)TagId.KEYID:
                    tlvAbstract = CreateTlv(current, tag, tagLength, 4, tagLength, typeof(KeyId), tagLength + 4, out current);
                    break;
                case (ushort)TagId.COUNTERS:
                    tlvAbstract = CreateTlv(current, tag, tagLength, 4, tagLength, typeof(TransactionCounters), tagLength + 4, out current);
                    break;
                case (ushort)TagId.SIGNATURE:
                    tlvAbstract = CreateTlv(current, tag, tagLength, 4, tagLength, typeof(Signature), tagLength + 4, out current);
                    break;
                default:
                    Array.Copy(current, 4, value, 0, tagLength);
                    tlvAbstract = new Tlv(tag, tagLength, value);
                    if ((tagLength + 4) == bytes.Length)
                    {
                        tlvCollection.Add(tlvAbstract);
                        return tlvCollection;
                    }
                    else
                    {
                        current = bytes.Skip(tagLength + 4).ToArray();
                    }
                    break;
            }

            tlvCollection.Add(tlvAbstract);
            bytes = current;
            goto parseNext;
            return tlvCollection;
        }

        /// <summary>
        /// Copies length bytes from startIndex, builds t through its (tag, length, value)
        /// constructor and sets current to the bytes after position. A value running past the
        /// buffer makes Array.Copy throw. An exception inside t's constructor reaches the caller
        /// wrapped by reflection, because Activator invokes that constructor.
        /// </summary>
        private TlvAbstract CreateTlv(byte[] bytes, UInt16 tag, UInt16 tagLength, int startIndex, int length, Type t, int position, out byte[] current)
        {
            try
            {
                TlvAbstract tlvAbstract = null;
                byte[] value = new Byte[length];
                Array.Copy(bytes, startIndex, value, 0, length);
                object[] parameters = { tag, tagLength, value };
                tlvAbstract = (TlvAbstract)(Activator.CreateInstance(t, parameters));
                current = AdvanceToPosition(bytes, position);
                return tlvAbstract;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Returns a new array of the bytes after position; a position past the end gives an empty
        /// array, which ends the parse loop.
        /// </summary>
        private byte[] AdvanceToPosition(byte[] bytes, int position)
        {
            return bytes.Skip(position).ToArray();
        }
    }
}
