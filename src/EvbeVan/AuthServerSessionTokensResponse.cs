using System;

using System.Runtime.Serialization;

namespace EvbeVan
{
    /// <summary>
    /// Response returned by the session token operations
    /// </summary>
    /// <remarks>
    /// Marked as a data contract so that it can be serialized when passed over the wire by WCF.
    /// </remarks>
    [DataContract]
    public class AuthServerSessionTokensResponse
    {
        /// <summary>
        /// ErrorMsg starts empty rather than null, so a default reply serializes an empty message.
        /// </summary>
        public AuthServerSessionTokensResponse() { this.ErrorMsg = String.Empty; }
        public AuthServerSessionTokensResponse(int errorCode, string errorMsg)
        {
            this.ErrorCode = errorCode;
            this.ErrorMsg = errorMsg;
        }

        [DataMember]
        public string ErrorMsg { get; set; }

        [DataMember]
        public int ErrorCode { get; set; }
    }
}
