/*
 * Holds a numeric code and a message as the two serialized members of a data contract.
 */
using System.Runtime.Serialization;

namespace DalriTra
{
    [DataContract]
    public class AuthServerU2FResponseEnrollAppU2F
    {
        /// <summary>
        /// ErrorMsg starts empty rather than null; ErrorCode starts at 0.
        /// </summary>
        public AuthServerU2FResponseEnrollAppU2F()
        {
            ErrorMsg = string.Empty;            
        }

        /// <summary>
        /// Stores both values unchanged.
        /// </summary>
        public AuthServerU2FResponseEnrollAppU2F(int ErrorCode, string ErrorMsg)
        {     
            this.ErrorCode = ErrorCode;
            this.ErrorMsg = ErrorMsg;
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
