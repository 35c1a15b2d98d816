using System;
using SyleLioClassLib.Enums;

namespace SyleLioClassLib.Domain.Tenant.Entities
{
    /// <summary>An API key of a tenant as the integration file pages offer it ([PartnerApi] row).</summary>
    public class ApiAccessControlKey
    {
        public int Id { get; set; }

        public string Description { get; set; }

        /// <summary>[Access Login]: the account name a partner system signs with.</summary>
        public string Login { get; set; }

        /// <summary>[Access Key]: the password of that account.</summary>
        public string Key { get; set; }

        /// <summary>[Last Accessed Date]; null while the key was never used.</summary>
        public DateTime? LastUsed { get; set; }

        /// <summary>The flags [Access Rights] grants.</summary>
        public ApiPermissionsEnum Permissions { get; set; }

        /// <summary>True when the key's rights hold the permission's flag.</summary>
        public bool HasPermission(ApiPermission permission)
        {
            return (Permissions & permission.Permission) == permission.Permission;
        }
    }
}
