/*
 * Pairs an array of sign data entries with a numeric code and a message; the array sits in a
 * private field behind a serialized property.
 */
using System.Runtime.Serialization;

namespace DalriTra
{
    [DataContract]
    public class AuthServerU2FResponseSignAppU2FInit
    {
        private AuthServerU2FResponseSignData[] m_SignData;

        /// <summary>
        /// Sets only ErrorMsg, leaving SignData null and ErrorCode 0, so check SignData for null
        /// before use.
        /// </summary>
        public AuthServerU2FResponseSignAppU2FInit()
        {
            ErrorMsg = string.Empty;            
        }

        /// <summary>
        /// Keeps the caller's array reference rather than a copy.
        /// </summary>
        public AuthServerU2FResponseSignAppU2FInit( AuthServerU2FResponseSignData[] SignData, int ErrorCode, string ErrorMsg )
        {     
            this.ErrorCode = ErrorCode;
            this.ErrorMsg = ErrorMsg;
            m_SignData = SignData;
        }

        [DataMember]
        public AuthServerU2FResponseSignData[] SignData
        {
            get { return m_SignData; }
            set { m_SignData = value; }
        }

        [DataMember]
        public string ErrorMsg
        {
            get; set;
        }

        [DataMember]
        public int ErrorCode
        {
            get; set;
        }
    }
}
