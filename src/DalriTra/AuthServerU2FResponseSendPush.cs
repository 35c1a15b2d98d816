/*
 * Holds a numeric code, a message and a request identifier in private fields, which are exposed
 * through serialized properties.
 */
using System.Runtime.Serialization;

namespace DalriTra
{
    [DataContract]
    public class AuthServerU2FResponseSendPush
    {
        private int m_ErrorCode;
        /// <summary>
        /// These initializers make both strings empty for every instance, so the parameterless
        /// constructor needs no body.
        /// </summary>
        private string m_ErrorMsg = string.Empty;
        private string m_AuthnUserReqId = string.Empty;

        public AuthServerU2FResponseSendPush() 
        {
            
        }

        /// <summary>
        /// Runs after the field initializers and overwrites them, so passing null replaces the
        /// empty defaults.
        /// </summary>
        public AuthServerU2FResponseSendPush(int ErrorCode, string ErrorMsg, string AuthnUserReqId)
        {
            m_ErrorCode = ErrorCode;
            m_ErrorMsg = ErrorMsg;
            m_AuthnUserReqId = AuthnUserReqId;
        }

        [DataMember]
        public string ErrorMsg
        {
            get { return m_ErrorMsg; }
            set { m_ErrorMsg = value; }
        }

        [DataMember]
        public int ErrorCode
        {
            get { return m_ErrorCode; }
            set { m_ErrorCode = value; }
        }

        [DataMember]
        public string AuthnUserReqId
        {
            get { return m_AuthnUserReqId ; } 
            set { m_AuthnUserReqId = value; }
        }
    }
}
