/*
 * Holds the outcome of an operation as a numeric code plus a message, both serialized as members
 * of a data contract.
 */
using System.Runtime.Serialization;

namespace DalriTra
{
    [DataContract]
    public class AuthServerU2FResponse
    {
        /// <summary>
        /// ErrorMsg starts empty rather than null, and ErrorCode keeps its default of 0.
        /// </summary>
        public AuthServerU2FResponse()
        {
            ErrorMsg = string.Empty;            
        }

        public AuthServerU2FResponse(int ErrorCode, string ErrorMsg)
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
