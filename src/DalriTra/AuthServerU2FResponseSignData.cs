/*
 * Groups an application ID, a base64 challenge, session ID and key handle, a key name and a
 * transports string into one entry, each serialized as a data member; the init response types
 * carry arrays of these entries.
 */
using System.Runtime.Serialization;

namespace DalriTra
{
    [DataContract]
    public class AuthServerU2FResponseSignData
    {
        private string _mVersion = string.Empty;

        /// <summary>
        /// Sets all six serialized strings to empty, so none of them is null by default.
        /// </summary>
        public AuthServerU2FResponseSignData()
        {
            KeyHandleB64 = string.Empty;
            SessionIDB64 = string.Empty;
            ChallengeB64 = string.Empty;
            SecurityKeyName = string.Empty;
            AppID = string.Empty;
            Transports = string.Empty;
        }

        /// <summary>
        /// challengeB64Hash is stored in ChallengeB64 and keyHandleHashB64 in KeyHandleB64; no
        /// value is encoded or checked here.
        /// </summary>
        public AuthServerU2FResponseSignData(string appID, string challengeB64Hash, string sessionIDB64, string keyHandleHashB64, string securityKeyName, string transports, string version)
        {
            AppID = appID;
            ChallengeB64 = challengeB64Hash;
            SessionIDB64 = sessionIDB64;
            KeyHandleB64 = keyHandleHashB64;
            _mVersion = version;
            SecurityKeyName = securityKeyName;
            Transports = transports;  
        }

        [DataMember]
        public string AppID
        {
            get; set;
        }

        [DataMember]
        public string SecurityKeyName
        {
            get; set;
        }

        [DataMember]
        public string ChallengeB64
        {
            get; set;
        }

        [DataMember]
        public string SessionIDB64
        {
            get; set;
        }

        [DataMember]
        public string KeyHandleB64
        {
            get; set;
        }

        [DataMember]
        public string Transports
        {
            get; set;
        }
    }
}
