/*
 * Carries a device identifier with a numeric code and a message, all three serialized as data
 * members.
 */
using System.Runtime.Serialization;

namespace DalriTra
{
    [DataContract]
    public class AuthServerU2FResponseAddUser
    {
        /// <summary>
        /// Only ErrorMsg is set to empty; DeviceId stays null and ErrorCode stays 0.
        /// </summary>
        public AuthServerU2FResponseAddUser()
        {
            ErrorMsg = string.Empty;            
        }

        /// <summary>
        /// deviceId comes first in this argument list, and every argument is stored as given, null
        /// included.
        /// </summary>
        public AuthServerU2FResponseAddUser( string deviceId, int errorCode, string errorMsg )
        {     
            ErrorCode = errorCode;
            ErrorMsg = errorMsg;
            DeviceId = deviceId;
        }

        [DataMember]
        public string DeviceId
        {
            get;
            set;
        }

        [DataMember]
        public string ErrorMsg
        {
            get;
            set;
        }

        [DataMember]
        public int ErrorCode
        {
            get;
            set;
        }
    }
}
