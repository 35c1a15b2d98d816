/*
 * Carries a list of facet strings with a numeric code and a message, each serialized as a data
 * member.
 */
using System.Runtime.Serialization;

namespace DalriTra
{
    [DataContract]
    public class AuthServerU2FResponseGetFacetList
    {
        /// <summary>
        /// FacetList is null until set, not an empty array.
        /// </summary>
        public AuthServerU2FResponseGetFacetList()
        {
            ErrorMsg = string.Empty;
            FacetList = null;
        }

        /// <summary>
        /// The caller's array is kept by reference, not copied.
        /// </summary>
        public AuthServerU2FResponseGetFacetList( string[] FacetList, int ErrorCode, string ErrorMsg )
        {     
            this.ErrorCode = ErrorCode;
            this.ErrorMsg = ErrorMsg;
            this.FacetList = FacetList;
        }

        [DataMember]
        public string[] FacetList 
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
