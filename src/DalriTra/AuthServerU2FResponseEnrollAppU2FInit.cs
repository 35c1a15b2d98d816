/*
 * Bundles three base64 strings (an application ID hash, a challenge hash and a session ID), an
 * array of sign data entries, and a numeric code and message, all serialized as data members.
 */
using System.Runtime.Serialization;

namespace DalriTra
{
    [DataContract]
    public class AuthServerU2FResponseEnrollAppU2FInit
    {
        /// <summary>
        /// Every string starts empty, but SignData is left null, so readers must check it for null
        /// before iterating.
        /// </summary>
        public AuthServerU2FResponseEnrollAppU2FInit()
        {
            ErrorMsg = string.Empty;
            SessionIDB64 = string.Empty;
            ChallengeB64Hash = string.Empty;
            AppIDB64Hash = string.Empty;
            SignData = null;
        }

        /// <summary>
        /// The array reference is stored directly, not copied, so later changes to the caller's
        /// array show in this object; the other arguments are stored as given.
        /// </summary>
        public AuthServerU2FResponseEnrollAppU2FInit(string AppIDB64Hash, string ChallengeB64Hash, string SessionIDB64,  AuthServerU2FResponseSignData[] SignData, int ErrorCode, string ErrorMsg)
        {     
            this.ErrorCode = ErrorCode;
            this.ErrorMsg = ErrorMsg;
            this.AppIDB64Hash = AppIDB64Hash;
            this.ChallengeB64Hash = ChallengeB64Hash;
            this.SessionIDB64 = SessionIDB64;
            this.SignData = SignData;
        }

        [DataMember]
        public AuthServerU2FResponseSignData[] SignData
        {
            get; set;
        }

        [DataMember]
        public string AppIDB64Hash
        {
            get; set;
        }

        [DataMember]
        public string ChallengeB64Hash
        {
            get; set;
        }

        [DataMember]
        public string SessionIDB64
        {
            get; set;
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
