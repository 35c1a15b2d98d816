/*
 * Wraps a numeric code and a message in private fields, which are exposed through properties that
 * the data contract serializes.
 */
using System.Runtime.Serialization;

namespace DalriTra
{
    [DataContract]
    public class AuthServerU2FResponseSignAppU2F
    {
        private int _mErrorCode;
        /// <summary>
        /// Starts empty, so the parameterless constructor yields an empty message rather than null.
        /// </summary>
        private string _mErrorMsg = string.Empty;

        public AuthServerU2FResponseSignAppU2F() 
        {
            
        }

        /// <summary>
        /// Replaces the defaults with the given values, null included.
        /// </summary>
        public AuthServerU2FResponseSignAppU2F(int ErrorCode, string ErrorMsg)
        {
            _mErrorCode = ErrorCode;
            _mErrorMsg = ErrorMsg;            
        }

        [DataMember]
        public string ErrorMsg
        {
            get { return _mErrorMsg; }
            set { _mErrorMsg = value; }
        }

        [DataMember]
        public int ErrorCode
        {
            get { return _mErrorCode; }
            set { _mErrorCode = value; }
        }
    }
}
