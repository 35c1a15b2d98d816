using System;

using System.Runtime.Serialization;

namespace EvbeVan
{
    /// <summary>
    /// Response returned when a session token is created
    /// </summary>
    /// <remarks>
    /// Marked as a data contract so that it can be serialized when passed over the wire by WCF.
    /// </remarks>
    [DataContract]
    public class AuthServerSessionTokensResponseCreate
    {
        /// <summary>
        /// ErrorMsg starts empty rather than null, so a default reply serializes an empty message.
        /// </summary>
        public AuthServerSessionTokensResponseCreate() { this.ErrorMsg = String.Empty; }
        /// <summary>
        /// SessionToken is left null when the caller passes null; ErrorCode and ErrorMsg are set as
        /// given.
        /// </summary>
        public AuthServerSessionTokensResponseCreate(string sessionToken, int errorCode, string errorMsg)
        {
            this.ErrorCode = errorCode;
            this.ErrorMsg = errorMsg;

            SessionToken = sessionToken;
        }

        [DataMember]
        public string SessionToken { get; set; }

        [DataMember]
        public string ErrorMsg { get; set; }

        [DataMember]
        public int ErrorCode { get; set; }
    }
}
