using System.Runtime.Serialization;

namespace SyleLioClassLib.SyleLioDirectoryService
{
    /// <summary>The kind of directory the directory service's Validate checks a login against.</summary>
    [DataContract]
    public enum DirectoryType
    {
        [EnumMember]
        ActiveDirectory = 0,

        [EnumMember]
        Ldap = 1
    }
}
