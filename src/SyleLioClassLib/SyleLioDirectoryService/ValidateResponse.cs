using System.Runtime.Serialization;

namespace SyleLioClassLib.SyleLioDirectoryService
{
    /// <summary>The directory service's answer to Validate: whether the login is valid, else why not.</summary>
    [DataContract]
    public class ValidateResponse
    {
        [DataMember]
        public bool IsValid { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }
    }
}
